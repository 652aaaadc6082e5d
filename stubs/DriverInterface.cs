// Stand-in for the host SDK's driver interface: the types through which the programming system
// loads an algorithm, hands it one socket's hardware and runs its operations.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.DataInterface;
using AlbeRo.Viper.Fpga;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public delegate byte[] SentriXCallback(int dutId, string pluginId, string operation, byte[] input);

    public class DeviceManufacturer
    {
        public DeviceManufacturer(string name, string manufacturerIdentifier, int code)
        {
            ManufacturerIdentifier = manufacturerIdentifier;
        }

        public string ManufacturerIdentifier { get; }
    }

    public interface IHardware
    {
        IRegister GetRegister(int index);
    }

    public interface IDut
    {
        int Id { get; }
    }

    public interface IDutData
    {
        void ReadFromDut(int dutId, byte[] data);
        void ReadFromDut(int dutId, byte[] data, int length);
    }

    public enum DutState
    {
        Failed
    }

    public interface IPinResource
    {
        string PinName { get; }
        void SetPin(IDut dut, IHardwareControl control, bool value);
        bool ReadPin(IDut dut, IHardwareControl control);
    }

    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }
        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);
        void SetDutDisplay(IDut dut, DutState state);
        bool IsDutEmpty(IDut dut);
        void VccPowerUp(IDut dut, float voltage);
        void VioPowerUp(IDut dut, float voltage);
        void VppPowerUp(IDut dut, float voltage);
        void VccPowerDown(IDut dut);
        void VioPowerDown(IDut dut);
        void VppPowerDown(IDut dut);
    }

    public interface IDutFpga
    {
        void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
    }

    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();
        bool DoEmptySocketTest();
    }

    public class DriverValidationError
    {
    }

    public interface IOperation
    {
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        ulong Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    public interface IRepeatDataV3 : IOperation
    {
        byte[] RepeatData { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SizeBytes { get; }
        long SliceSizeBytes { get; }
        IConsumeDataV3 Program { get; }
        IConsumeDataV3 Verify { get; }
        IProduceDataV3 Read { get; }
        IRepeatDataV3 BlankCheck { get; }
    }

    public class MemoryRange
    {
    }

    public interface IDriverVersioning
    {
        string FpgaId { get; }
    }

    public interface IDriverPerformance
    {
    }

    public enum DriverFamilyFlag
    {
        NotSpecified
    }

    public enum DriverReleaseStatus
    {
        Internal
    }

    /// <summary>
    /// What the host calls to run a job on an algorithm.
    /// </summary>
    public interface IDriverV3
    {
        void Init();
        Enum JobBceProcessEnum { get; }
        Enum JobProcessEnum { get; }
        IRun PowerUp { get; }
        IList<IRun> PreRegionOperations { get; }
        IRun EraseOperation { get; }
        IList<IMemoryRegion> MemoryRegions { get; }
        IList<IRun> PostRegionOperations { get; }
        IRun PowerDown { get; }
    }

    public enum ConfigurationAccess
    {
        AlgoIntro,
        AlgoInternal,
        AlgoInternalReadOnly,
        AlgoInformationOnly,
        TestAdmin
    }

    public enum ConfigurationPresentation
    {
        EditAsHexString,
        EditUsingSemiForm
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access)
        {
        }

        public ConfigurableAttribute(string label, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation = ConfigurationPresentation.EditAsHexString)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string label, string description, Type processType)
        {
        }
    }
}

namespace AlbeRo.Viper.DriverInterface.DataInterface
{
    using AlbeRo.Viper.DriverInterface.Driver;

    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
    }

    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange(int[] rangeCrcs);
    }
}

namespace AlbeRo.Viper.DriverBase.Driver
{
    using AlbeRo.Viper.DriverInterface.DataInterface;
    using AlbeRo.Viper.DriverInterface.Driver;

    /// <summary>
    /// A memory region of the device, cut into slices, with the operations that act on it.
    /// </summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, long sizeBytes, long sliceSizeBytes)
        {
            Name = name;
            SizeBytes = sizeBytes;
            SliceSizeBytes = sliceSizeBytes;
        }

        public string Name { get; }
        public long SizeBytes { get; }
        public long SliceSizeBytes { get; }
        public IConsumeDataV3 Program { get; set; }
        public IConsumeDataV3 Verify { get; set; }
        public IProduceDataV3 Read { get; set; }
        public IRepeatDataV3 BlankCheck { get; set; }
    }
}
