/*
 * Ties one DUT to its FPGA access object and runs socket checks for it. InitDut must run first: it
 * stores the DUT and hardware control and, unless FpgaApi is already set, creates a VhdlI2CApi,
 * whose constructor does register and memory self-tests on the hardware. The continuity and
 * empty-socket tests then query that stored control object for the stored DUT, so calling them
 * before InitDut leaves Control and Dut null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using ViperExceptions;

namespace AlgoPhy
{
    public class FpgaDesign : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created empty on the first read of InterposerPinResources and kept after that.
        /// </summary>
        private List<IPinResource> _interposerPinResources;

        /* Note: The following are populated quite a bit later by InitDut(). */
        protected IHardwareControl Control;
        protected IDut             Dut; //note differen for each instance of the design!!!

        public int DutId { get; set; }

        /// <summary>
        /// Always null here, as is the result of ConstructHardwareControl.
        /// </summary>
        public          Stream FpgaBitStream => null;

        public List<IPinResource> InterposerPinResources
        {
            get
            {
                if (_interposerPinResources == null)
                {
                    _interposerPinResources = new List<IPinResource>();
                }
                return _interposerPinResources;
            }
        }

        /// <summary>
        /// Entries are pin names for the continuity test; a null or empty filter means every pin of
        /// the control object is tested.
        /// </summary>
        public string[] PinResourceFilter { get; protected set; }

        public IAlgoFpgaApi FpgaApi { get; protected set; }


        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }

        /// <summary>
        /// A derived class can set FpgaApi beforehand so no VhdlI2CApi is created. DutId is copied
        /// from the DUT on each call.
        /// </summary>
        public virtual void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            if (FpgaApi == null)
            {
                FpgaApi = new VhdlI2CApi(dutHardware, control, dut, dutData);
            }

            Dut    = dut;
            Control = control;
            DutId = dut.Id;

        }

        /// <summary>
        /// Returns the name unchanged. The continuity failure text uses it, so an override can
        /// rename pins there.
        /// </summary>
        public virtual string GetRealPinName(string inPin)
        {
            string realName = inPin;
            return realName;
        }

        /// <summary>
        /// Returns true when any pin fails and false when all pass. A filter entry holding '&amp;'
        /// is dropped if its second part contains SKIP and otherwise throws ViperException; for
        /// example "A&amp;SKIP" is skipped and "A&amp;B" throws. A plain name not found in
        /// Control.PinResources is ignored.
        /// </summary>
        public virtual bool DoContinuityTest()
        {
            List<IPinResource> pinResourceList;
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                pinResourceList = Control.PinResources;
            }
            else
            {
                pinResourceList = new List<IPinResource>();
                foreach (string pinName in PinResourceFilter)
                {
                    var split = pinName.Split('&');
                    if (split.Length > 1)
                    {
                        if (split[1].Contains("SKIP")) continue;
                        throw new ViperException(ErrorCodes.InvalidPinName, $"Pin '{pinName}' not found");
                    }

                    if (Control.PinResources.Any(x => x.PinName == split[0]))
                    {
                        pinResourceList.Add(Control.PinResources.Find(x => x.PinName == split[0]));
                    }
                }
            }

            List<IPinResource> failedPinResources = Control.DutContinuityCheck(Dut, pinResourceList);

            // On failure the DUT display is set to Failed, and a text naming each failing pin
            // through GetRealPinName is built.
            if (failedPinResources.Count != 0)
            {
                var errorString = new System.Text.StringBuilder();
                Control.SetDutDisplay(Dut, DutState.Failed);
                errorString.AppendLine($"DUT {Dut.Id} Continuity FAIL, on following pins:");

                foreach (IPinResource pin in failedPinResources)
                {
                    errorString.AppendLine($"    DUT {Dut.Id}:{GetRealPinName(pin.PinName)}");
                }

                return true;
            }

            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }
    }
}
