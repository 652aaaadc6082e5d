using AlgoFoundation;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AlgoBase
{
    /// <summary>
    /// Base Micro Blaze Algo - Algo Type MB_2_V01 and MB_3_V01
    /// </summary>
    [Serializable]
    public class BaseAlgo : FpgaDesign, IDriverV3
    {
        /// <summary>
        /// holds a reference to the MB3 hardware interface
        /// </summary>
        [XmlIgnore] public IAlgoFpgaMB3 FpgaApiMb3;
        public VhdlMB3_V03Api FpgaApiMb3V03;

        /// <summary>
        /// Return true if the security programming feature is enabled
        /// </summary>
        /// <returns></returns>
        public virtual bool IsSecurityProgrammingEnabled() { return (Convert.ToInt32(JobProcessEnum) == 2 || Convert.ToInt32(JobProcessEnum) == 3 || Convert.ToInt32(JobProcessEnum) == 4 || Convert.ToInt32(JobProcessEnum) == 5); }


        /// <summary>
        /// Delegate for SentriX communications
        /// </summary>
        /// <param name="dutId">DUT indetifier</param>
        /// <param name="pluginId">Plugin identifier</param>
        /// <param name="operation">Operation</param>
        /// <param name="input">Input data</param>
        /// <returns>Output data</returns>
        public event SentriXCallback SentrixProcessData;

        /// <summary>
        /// Returns null when no handler is subscribed, or whatever the handler returns; callers
        /// must handle a null result.
        /// </summary>
        public byte[] InvokeProvideChipData(int dutId, string pluginId, string operation, byte[] input)
        {
            byte[] parameter = null;
            if (SentrixProcessData != null)
            {
                // Only the last subscriber's return value comes back if several handlers are
                // attached, as with any multicast delegate.
                parameter = SentrixProcessData(dutId, pluginId, operation, input);
            }
            else
            {
                Console.WriteLine(" ----> No Call Back method found  <------- ");
            }
            return parameter;
        }


        /// <summary>
        /// Field for the configurable attribute "Name"
        /// </summary>
        private string _name;

        /// <summary>
        /// Field for the configurable attribute "Keywords"
        /// </summary>
        private string _keywords;

        #region constructor

        /// <summary>
        /// Constructor for configuration system
        /// </summary>
        public BaseAlgo()
        {
            // Set the class defaults

            // Set default Hardware Platform - you can chose from LumenX, Enterprise, Frontier, Vprog and NotSpecified
            FamilyFlag = DriverFamilyFlag.NotSpecified;

            // Set default Release Status - you can choose from Internal, System, Production, Beta
            ReleaseStatus = DriverReleaseStatus.Internal;

            // Predefine the collections
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
            MemoryRegions = new List<IMemoryRegion>();

            // Predefine the configurable attributes
            Name = "Standard MCU support";
            Keywords = " ";
            AlgoTypeVersion = 0;
            // Version, AlgoTypeVersion and AlgoFlavor must be set before CalculateDriverId below,
            // which reads them once; changing them later does not update DriverId.
            Version = 1; // indicates the base implementation of the MCU algo
            AlgoFlavor = 0; // standard MCU algo

            // Memory Identification
            DeviceId = 31615;
            MemorySize = "64-kbit";
            Manufacturer = new DeviceManufacturer("Data I/O", "EVROLIA", 112);
            // This replaces the Keywords value set above, so this string is the default in effect.
            Keywords = "Dummy Micro Algo - Algo Version 3";
            DeviceMenuName = "Base Micro Blaze Algo";
            DevicePackage = "LQFP100";
            AdapterListString = "140101";
            NumUserPages = 1;
            ChipId = new byte[1];
            IoVoltageLevels = VoltageLevels.Range1_5;

            // Calculate the Driver ID
            PartNamesString = "Basic I2C";
            // With the defaults here (31615, 1, 0, 0) this gives 34761064407105536.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Basic 25-July-2018 V 0.1.0 ";
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // LumenX Algorithm voltage supply
            IoVoltageLevels = VoltageLevels.Range1_8;
            // Entries are kept exactly as written, including the "&SKIP" suffix on the last one.
            PinResourceFilter = new[]
                                {
                                    "EX1",
                                    "EX2",
                                    "EX3",
                                    "EX4",
                                    "EX7",
                                    "EX8",
                                    "EX9",
                                    "EX10",
                                    "EX11",
                                    "EX18&SKIP"
                                };

            // Default Job process 
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;

            // Default bce settings
            JobBceProcessEnum = JobBceProcess.None;

            // Default sec settings
            JobSecureProcessEnum = JobSecureProcess.None;

            // Placeholders
            AlgoVersioning = new AlgoVersioning("null");
            AlgoPerformance = new AlgoPerformance();
            // Gets this instance, so it is created only after the settings above are in place.
            HsmCall = new AlgoHsmCall(this);
            AlgoUseCaseMech = new AlgoUseCaseMechanisms();
            AlgoUseCaseAttr = new AlgoUseCaseTemplates();

            // MB3 	File Name List
            FileNameList = null;

        }

        #endregion

        /// <summary>
        /// Internal initialization - run after parameter set from configuration
        /// </summary>
        /// <remarks>This is the first hook for the algo author to control the start up sequence. In the base algo implementation it is almost empty.</remarks>
        public virtual void Init()
        {
            // Create adapter list
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            // Create Part name list
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
        }

        /// <summary>
        /// Initialize DUT operation of LumenX-based algorithms. This method is the third hook to control the algo programming sequence.
        /// </summary>
        /// <param name="dutHardware">Reference to the DUT hardware</param>
        /// <param name="control">Reference to hardware control</param>
        /// <param name="dut">reference to the DUT</param>
        /// <param name="dutData">refrence to the data to be handled</param>
        public override void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            // Only initialize once
            if (FpgaApi == null)
            {
                // Create the LumenX FPGA interface
                if (AlgoVersioning.FpgaId == "MB_2_V01")
                {
                    // MB_2_V01 and MB_3_V01 both use the I2C interface.
                    FpgaApi = new VhdlI2CApi(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V01")
                {
                    FpgaApi = new VhdlI2CApi(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V02")
                {
                    FpgaApi = new VhdlMB3Api(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V03")
                {
                    // The false argument is passed on as is to the V03 interface.
                    FpgaApi = new VhdlMB3_V03Api(dutHardware, control, dut, dutData, false);
                }
                else 
                {
                    // An unrecognized FpgaId stops DUT initialization before the base class is
                    // initialized.
                    throw new ViperExceptions.ViperException(ErrorCodes.AlgorithmFpgaInterfaceError, "unknown value for AlgoVersioning.FpgaId");
                }
            }

            // Init base class
            base.InitDut(dutHardware, control, dut, dutData);
        }
       

        /// <summary>
        /// Validate current configuration. This method is the first hook the algo configuration editor uses to check a configuration.
        /// </summary>
        /// <param name="errors">Collection with errors, or null if the current configuration is valid</param>
        /// <returns>True if the configuration has been altered, false otherwise.</returns>
        public virtual bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // The base implementation never changes the configuration and adds no errors.
            return false;

        }
        /// <summary>
        /// Test current configuration
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>

        public virtual bool Test(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        ///  Unused string send on driver 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public virtual string Put(string cmd)
        {
            // The base implementation only logs the command and handles none of them.
            Logger.Info("Dut {0}: BasicAlgo --> Put(string cmd) is called with: '{1}'",DutId,cmd);
            string retVal = "unknown command";
            return retVal;
        }

        /// <summary>
        /// Get the algorithm package file name
        /// </summary>
        /// <returns>File name</returns>
        public string GetAlgorithmPackageFileName()
        {
            // The versions are joined with no separator, so the defaults give "V010". Version 1
            // with flavor 10 and version 11 with flavor 0 both give the same text.
            string fileName = string.Format("L{0}_V{1}{2}{3}_{4}_{5}_{6}.algpkg", DeviceId, AlgoTypeVersion, Version, AlgoFlavor, Manufacturer.ManufacturerIdentifier, DeviceMenuName, DevicePackage);
            // Dashes, spaces and slashes in the menu name, package or manufacturer id become
            // underscores, so they cannot split the name or add path levels.
            fileName = fileName.Replace("-", "_");
            fileName = fileName.Replace(" ", "_");
            fileName = fileName.Replace("/", "_");
            return fileName;
        }

        /// <summary>
        /// From the given Adapter Id string, create a list of integers
        /// </summary>
        /// <param name="adapterListString">Input list</param>
        /// <returns>List of id's</returns>
        public List<uint> CreateAdapterListFromAdapterString(string adapterListString)
        {
            // A null or empty input gives an empty list, not an exception.
            string[] splitStr = new string[0];

            // split the string at ','
            if (!string.IsNullOrEmpty(adapterListString))
            {
                splitStr = adapterListString.Split(',');
            }

            // iterate over all adapters in the string and check for valid values of 6 decimal digits
            var ad = new List<uint>();
            int numVal = splitStr.Length;
            for (int i = 0; i < numVal; i++)
            {

                // Only entries of exactly six digits are kept. Others are dropped without an
                // error, including ones with spaces around them, so "140101, 140102" gives only
                // 140101.
                if ((splitStr[i].Length == 6) && ((splitStr[i]).All(Char.IsDigit)))
                {
                    // Duplicate ids are kept, and their order follows the input string.
                    var iD = Convert.ToUInt32(splitStr[i], 10);
                    ad.Add(iD);
                }
            }
            return ad;
        }

        /// <summary>
        /// From the given Part Names string, create a list of strings
        /// </summary>
        /// <param name="partNamesString">Input list</param>
        /// <returns>List of names</returns>
        public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            // A null or empty input gives an empty list.
            string[] splitStr = new string[0];

            // split the string at ','
            if (!string.IsNullOrEmpty(partNamesString))
            {
                splitStr = partNamesString.Split(',');
            }

            // iterate over all part names in the string
            var pn = new List<string>();
            int numVal = splitStr.Length;
            for (int i = 0; i < numVal; i++)
            {
                // Entries are not trimmed and empty ones are kept, so "A,,B" gives three names,
                // one of them empty.
                pn.Add(splitStr[i]);
            }
            return pn;
        }

        /// <summary>
        /// Perform validation of operations
        /// </summary>
        /// <param name="errors">Return value with validation errors</param>
        /// <param name="pre">PreRegionOperations</param>
        /// <param name="preSet2">PreRegionOperationsSet2</param>
        /// <param name="post">PostRegionOperations</param>
        /// <param name="postSet2">PostRegionOperationsSet2</param>
        /// <returns></returns>
        public bool ValidateOperations(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors, System.Collections.Generic.IList<IRun> pre, System.Collections.Generic.IList<IRun> preSet2, System.Collections.Generic.IList<IRun> post, System.Collections.Generic.IList<IRun> postSet2)
        {
            // Every operation in all four lists is validated, even after one reports a change, so
            // all errors are collected.
            bool changed = false;

            int numVal = pre.Count;
            for (int i = 0; i < numVal; i++)
            {
                // Each entry must also be an IOperation, or the cast throws InvalidCastException.
                bool tmpChanged = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)pre[i]).Validate(errors);
                if (tmpChanged) changed = true;
            }

            numVal = preSet2.Count;
            for (int i = 0; i < numVal; i++)
            {
                bool tmpChanged = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)preSet2[i]).Validate(errors);
                if (tmpChanged) changed = true;
            }

            numVal = post.Count;
            for (int i = 0; i < numVal; i++)
            {
                bool tmpChanged = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)post[i]).Validate(errors);
                if (tmpChanged) changed = true;
            }

            numVal = postSet2.Count;
            for (int i = 0; i < numVal; i++)
            {
                bool tmpChanged = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)postSet2[i]).Validate(errors);
                if (tmpChanged) changed = true;
            }

            return changed;
        }



        /// <summary>
        /// Forward a command to megasequence operations
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="pre"></param>
        /// <param name="preSet2"></param>
        /// <param name="post"></param>
        /// <param name="postSet2"></param>
        /// <returns></returns>
        public string HandDownStringCommand(string cmd, System.Collections.Generic.IList<IRun> pre, System.Collections.Generic.IList<IRun> preSet2, System.Collections.Generic.IList<IRun> post, System.Collections.Generic.IList<IRun> postSet2)
        {
            // The result stays "unknown command" if no operation answers "ok" or "fail". Any "ok"
            // turns it into "ok", and "fail" wins over everything.
            string result = "unknown command";

            int count = pre.Count();
            // After a "fail" no further operation gets the command, in this list or in the later
            // ones.
            for (int i = 0; (i < count) && (result != "fail"); i++)
            {
                string tmp = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)pre[i]).Put(cmd);
                // Answers other than "ok" and "fail" leave the result unchanged.
                switch (tmp)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            count = preSet2.Count();
            for (int i = 0; (i < count) && (result != "fail"); i++)
            {
                string tmp = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)preSet2[i]).Put(cmd);
                switch (tmp)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            count = post.Count();
            for (int i = 0; (i < count) && (result != "fail"); i++)
            {
                string tmp = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)post[i]).Put(cmd);
                switch (tmp)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            count = postSet2.Count();
            for (int i = 0; (i < count) && (result != "fail"); i++)
            {
                string tmp = ((AlbeRo.Viper.DriverInterface.Driver.IOperation)postSet2[i]).Put(cmd);
                switch (tmp)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }


            return result;
        }

        /// <summary>
        /// Create the combined driver id (from device id, version and algo type version)
        /// </summary>
        /// <param name="deviceId">The device id</param>
        /// <param name="version">The algo version</param>
        /// <param name="algoTversion">The algo type version</param>
        /// <param name="algoFlavour">The algo flavour</param>
        /// <returns></returns>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTversion, uint algoFlavour)
        {
            // Device id starts at bit 40, version at bit 32, type version at bit 20 and flavor at
            // bit 8. Values wider than their field (version over 255, type version over 4095,
            // flavor over 4095) run into the next field. A device id of 2^24 or more loses its
            // high bits.
            ulong id = (deviceId * (ulong)Math.Pow(2, 40)) + (version * (ulong)Math.Pow(2, 32)) + (algoTversion * (ulong)Math.Pow(2, 20)) + (algoFlavour * (ulong)Math.Pow(2, 8));
            return id;
        }

        #region Properties
        /// <summary>
        /// Name of the Algorithm 
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Name ", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "A name for this support - standard or project specific")]
        public string Name
        {
            get
            {
                // A null name reads back as empty, so callers never get null here.
                if (_name == null)
                {
                    return string.Empty;
                }
                return _name;
            }
            set { _name = value; }
        }

        /// <summary>
        /// Algorithm key words
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Key words for this support ", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Add all keyword tags here for easier searching")]
        public string Keywords
        {
            get
            {
                // A null keyword string reads back as empty.
                if (_keywords == null)
                {
                    return string.Empty;
                }
                return _keywords;
            }
            set { _keywords = value; }
        }

        /// <summary>
        /// Device FootNotes
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Device Foot Notes", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Support Information")]
        public string FootNotes { get; set; }

        /// <summary>
        /// Device ID 
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Data I/O DID ", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Unique Data I/O device ID from SEMI or Agiloft")]
        public uint DeviceId { get; set; }

        /// <summary>
        /// Driver ID
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Unique ID for this Algo", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternalReadOnly, "ID based on DeviceID and Algo Version ")]
        public ulong DriverId { get; set; }

        /// <summary>
        /// Hardware Adapter identification
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Adapter ID:", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternal, "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public uint AdapterId { get; set; }

        /// <summary>
        /// String with comma separated adapter ids
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Adapter List String:", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }

        /// <summary>
        /// A list of the available adapter Ids
        /// </summary>
        [XmlIgnore()]
        public List<uint> AdapterIds { get; set; }

        /// <summary>
        /// Algo Type Version
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternal)]
        public uint AlgoTypeVersion { get; set; }

        /// <summary>
        /// Algo Version - Middle Version
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Version - Minor Algo Version", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternal, "This is the middle version number")]
        public uint Version { get; set; }

        /// <summary>
        /// Flavor or Sub-Type Version - Independent from the above
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Algo Version - Flavor Version", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInformationOnly, "Use this version for custom configuration of an existing generic support")]
        public uint AlgoFlavor { get; set; }

        /// <summary>
        /// Driver Release Status: Internal, System, Production or Beta
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Algorithm Release Status", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternalReadOnly, "Algorithm Release status")]
        public DriverReleaseStatus ReleaseStatus { get; set; }

        /// <summary>
        /// Hardware Plattform: Lumen-X or what ever comes up next 
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Family Flag", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternal, "LumenX Family Flag")]
        public DriverFamilyFlag FamilyFlag { get; set; }

        /// <summary>
        /// Device Manufacturer name and ID
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Device Manufacturer:", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Semiconductor Vendor", AlbeRo.Viper.DriverInterface.Driver.ConfigurationPresentation.EditUsingSemiForm)]
        public DeviceManufacturer Manufacturer { get; set; }

        /// <summary>
        /// Device reference name= used for the algo name and as the menu name in Platform Express
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro)]
        public string DeviceMenuName { get; set; }

        /// <summary>
        /// String with comma separated part names
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Part Names String:", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        /// <summary>
        /// A list of the device part names
        /// </summary>
        [XmlIgnore()]
        public List<string> PartNames { get; set; }

        /// <summary>
        /// Package
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro)]
        public string DevicePackage { get; set; }

        /// <summary>
        /// Memory Size
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro)]
        public string MemorySize { get; set; }

        /// <summary>
        /// Micro blaze algo feature set
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoInternal)]
        public string DriverFeature { get; set; }

        #region Device and Operations

        /// <summary>
        /// Chip ID has to be defined from the algo
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Device Chip ID - Byte Array ", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Defined by Algo in HEX", AlbeRo.Viper.DriverInterface.Driver.ConfigurationPresentation.EditAsHexString)]
        public byte[] ChipId { get; set; }

        /// <summary>
        /// Indicates if the Basic base class has been initialized
        /// </summary>
        [XmlIgnore()]
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Page Size
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Page Size", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Size of a Page in bytes.")]
        public long PageSize { get; set; }

        /// <summary>
        /// Number of programmable pages
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable("Number of Pages", AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.AlgoIntro, "Number of Pages that can be programmed.")]
        public long NumUserPages { get; set; }

        /// <summary>
        /// Initialization timeout (in ms)
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.TestAdmin)]
        public long InitTimeoutMs { get; set; }

        /// <summary>
        /// Busy Time out of the algorithm  
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.TestAdmin)]
        public uint BusyTimeoutMs { get; set; }

        /// <summary>
        /// VoltageLevels - multiple enum, needs to go to programming voltages
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.TestAdmin)]
        public VoltageLevels IoVoltageLevels { get; set; }

        /// <summary>
        /// VoltageLevels - multiple enum, needs to go to programming voltages
        /// </summary>
        [AlbeRo.Viper.DriverInterface.Driver.Configurable(AlbeRo.Viper.DriverInterface.Driver.ConfigurationAccess.TestAdmin)]
        public VoltageLevels CoreVoltageLevels { get; set; }

        /// <summary>
        /// Algo decscription and version information connected to a version of VPROG server, VPROG Api, Logsys, DriverBase, VIPER etc.
        /// </summary>
        [XmlIgnore()]
        public IDriverVersioning AlgoVersioning { get; set; }

        /// <summary>
        /// Algo performance parameters
        /// </summary>
        [XmlIgnore()]
        public IDriverPerformance AlgoPerformance { get; set; }

        /// <summary>
        /// Optional initial operation after power up
        /// </summary>
        [XmlIgnore()]
        public IRun PowerUp { get; set; }

        /// <summary>
        /// List of operations to be performed before programming the memory regions
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<IRun> PreRegionOperations { get; set; }

        /// <summary>
        /// List of operations to be performed before programming the memory regions in parallel
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<IRun> PreRegionOperationsSet2 { get; set; }

        /// <summary>
        /// Optional "complex" erase/blank check sequence in in case the auto-erase feature is not sufficient.
        /// </summary>
        [XmlIgnore()]
        public IRun EraseOperation { get; set; }

        /// <summary>
        /// List of memory regions to be programmed.
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<IMemoryRegion> MemoryRegions { get; set; }

        /// <summary>
        /// List of memory ranges.
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<MemoryRange> MemoryRanges { get; set; }


        /// <summary>
        /// List of operations to be performed after programming the memory regions.
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<IRun> PostRegionOperations { get; set; }

        /// <summary>
        /// List of operations to be performed after programming the memory regions.
        /// </summary>
        [XmlIgnore()]
        public System.Collections.Generic.IList<IRun> PostRegionOperationsSet2 { get; set; }

        /// <summary>
        /// Optional operation before powering down
        /// </summary>
        [XmlIgnore()]
        public IRun PowerDown { get; set; }

        /// <summary>
        /// Job process selection
        /// </summary>
        [ProcessAttributes("BlankCheck/Erase Selection:", "It will enable or disable the BlankCheck or Erase operation", typeof(JobBceProcess))]
        public System.Enum JobBceProcessEnum { get; set; }

        /// <summary>
        /// Job process selection
        /// </summary>
        public System.Enum JobSecureProcessEnum { get; set; }


        /// <summary>
        /// Job process selection
        /// </summary>
        [ProcessAttributes("Job Process Selection:", "It will define the job type", typeof(JobProgVerifyProcess))]
        public System.Enum JobProcessEnum { get; set; }

        /// <summary>
        /// Filename list for multi algo support
        /// </summary>
        public string[] FileNameList { get; set; }

        /// <summary>
        /// It is the new userregion for MB3
        /// </summary>
        public AlbeRo.Viper.DriverBase.Driver.MemoryRegionV3 User { get; set; }

        #region HSM

        /// <summary>
        /// Holds the hardware security features of the algorithm
        /// </summary>
        public AlgoHsmCall HsmCall { get; set; }

        #endregion
        #region Aquila related

        ///<summary>
        /// Current use case mechanism enum{BB RP HSM TPM PUF RP_TPM Other}
        ///</summary>        
        [XmlIgnore]
        public AlgoUseCaseMechanisms AlgoUseCaseMech { get; set; }

        ///<summary>
        /// Current use case attribute enum {Standard Custom UserStd UserCustom ChipSpecific }
        ///</summary>        
        [XmlIgnore]
        public AlgoUseCaseTemplates AlgoUseCaseAttr { get; set; }

        #endregion

        #endregion

        #endregion
    }

    #region ProgramJobEnums        

    /// <summary>
    /// Enumeration of the available process selections
    /// </summary>
    public enum JobProgVerifyProcess
    {
        /// <summary>
        /// Program and Verify
        /// </summary>
        [System.ComponentModel.Description("Program and Verify")]
        ProgrammingVerify = 0,
        /// <summary>
        /// Verify Only
        /// </summary>
        [System.ComponentModel.Description("Verify Only")]
        VerifyOnly
    }

    /// <summary>
    /// Enumeration of the enable process selections
    /// </summary>
    public enum JobProcessEnable
    {
        /// <summary>
        /// Disabled
        /// </summary>
        [System.ComponentModel.Description("Disabled")]
        Disabled = 0,
        /// <summary>
        /// Enabled
        /// </summary>
        [System.ComponentModel.Description("Enabled")]
        Enabled = 1
    }

    /// <summary>
    /// Enumeration of the available Erase and Verify process
    /// </summary>
    public enum JobEraseProgVerifyProcess
    {
        /// <summary>
        /// Erase, Program and Verify
        /// </summary>
        [System.ComponentModel.Description("Erase, Program and Verify")]
        EraseProgramVerify = 0,
        /// <summary>
        /// Verify Only
        /// </summary>
        [System.ComponentModel.Description("Verify Only")]
        VerifyOnly
    }

    /// <summary>
    /// Enumeration of the available process selections
    /// </summary>
    public enum JobBceProcess
    {
        /// <summary>
        /// Disabled
        /// </summary>
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        /// <summary>
        /// Erase only
        /// </summary>
        [System.ComponentModel.Description("Erase only")]
        Erase,
        /// <summary>
        /// Blank Check only
        /// </summary>
        [System.ComponentModel.Description("Blank Check only")]
        BlankCheck,
        /// <summary>
        /// BlankCheck and Erase
        /// </summary>
        [System.ComponentModel.Description("Erase and Blank Check")]
        BlankCheckErase,
        /// <summary>
        /// Smart Erase 
        /// </summary>
        [System.ComponentModel.Description("Smart Erase")]
        SmartErase
    }


    /// <summary>
    /// Enumeration of the available process selections
    /// </summary>
    public enum JobBceProcessEraseBlankCheck
    {
        /// <summary>
        /// Disabled
        /// </summary>
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        /// <summary>
        /// Erase only
        /// </summary>
        [System.ComponentModel.Description("Erase only")]
        Erase,
        /// <summary>
        /// Blank Check only
        /// </summary>
        [System.ComponentModel.Description("Blank Check only")]
        BlankCheck,
        /// <summary>
        /// BlankCheck and Erase
        /// </summary>
        [System.ComponentModel.Description("Erase and Blank Check")]
        EraseBlankCheck
    }


    /// <summary>
    /// Enumeration of the available process selections
    /// </summary>
    public enum JobBceProcessErase
    {
        /// <summary>
        /// Disabled
        /// </summary>
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        /// <summary>
        /// Erase only
        /// </summary>
        [System.ComponentModel.Description("Erase only")]
        Erase
    }

    /// <summary>
    /// Enumeration of the available Secure Process
    /// </summary>
    public enum JobSecureProcess
    {
        /// <summary>
        /// None
        /// </summary>
        [System.ComponentModel.Description("No Secure Verify for this device")]
        None = 0
    }
    #endregion

}
