using System.ComponentModel; 
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// Provides pre-defined ManufacturerList vendors or custom algo. Values are specific
    /// to UniSite.
    /// </summary>
    public class ManufacturerList
    {
        /// <summary> Not a real vendor - Custom Algo</summary>
        [Description("Not a real vendor - Custom Algo")]
        public static DeviceManufacturer Custom { get { return new DeviceManufacturer("Custom", "CUS", 126); } }

        /// <summary>Analog</summary>
        public static DeviceManufacturer Analog { get { return new DeviceManufacturer("Analog", "AND", 624); } }

        /// <summary>Atmel</summary>
        public static DeviceManufacturer Atmel { get { return new DeviceManufacturer("Atmel", "ATM", 105); } }

        /// <summary>Barun Electronics</summary>
        public static DeviceManufacturer BarunElectronics { get { return new DeviceManufacturer("BARUN ELECTRONICS", "BAT", 20340); } }

        /// <summary>Broadcom</summary>
        public static DeviceManufacturer Broadcom { get; } = new DeviceManufacturer("Broadcom", "BCM", 20620);

        /// <summary>Cypress</summary>
        public static DeviceManufacturer Cypress { get { return new DeviceManufacturer("Cypress", "CYP", 108); } }

        /// <summary>Programmer vendor</summary>
        [Description("Sample Devices Inc.")]
        public static DeviceManufacturer DataIo { get { return new DeviceManufacturer("Sample Devices", "DIO", 112); } }

        /// <summary>Greenliant</summary>
        [Description("Greenliant")]
        public static DeviceManufacturer Greenliant { get { return new DeviceManufacturer("Greenliant", "GRL", 18434); } }

        /// <summary>Infineon Technologies</summary>
        [Description("Infineon Technolog.")]
        public static DeviceManufacturer Infineon { get { return new DeviceManufacturer("Infineon Technolog.", "IFN", 162); } }

        /// <summary>Kingston</summary>
        public static DeviceManufacturer Kingston { get { return new DeviceManufacturer("Kingston", "KIN", 7858); } }

        /// <summary>Lattice</summary>
        public static DeviceManufacturer Lattice { get { return new DeviceManufacturer("Lattice", "LAT", 66); } }

        /// <summary>Maxim</summary>
        public static DeviceManufacturer Maxim { get { return new DeviceManufacturer("MAXIM INTEGRATED", "MIP", 20630); } }

        /// <summary>Microchip</summary>
        public static DeviceManufacturer Microchip { get { return new DeviceManufacturer("Microchip", "MCT", 44); } }

        /// <summary>Micron</summary>
        public static DeviceManufacturer Micron { get { return new DeviceManufacturer("Micron", "MTI", 121); } }

        /// <summary>Nuvoton</summary>
        public static DeviceManufacturer Nuvoton { get { return new DeviceManufacturer("Nuvoton", "NUV", 16876); } }

        /// <summary>NXP</summary>
        public static DeviceManufacturer Nxp { get { return new DeviceManufacturer("NXP Semiconductor", "NXP", 9169); } }

        /// <summary>Renesas</summary>
        public static DeviceManufacturer Renesas { get { return new DeviceManufacturer("Renesas", "RTC", 2723); } }

        /// <summary>Samsung</summary>
        public static DeviceManufacturer Samsung { get { return new DeviceManufacturer("Samsung", "SAM", 154); } }

        /// <summary>SanDisk</summary>
        public static DeviceManufacturer SanDisk { get { return new DeviceManufacturer("SanDisk", "SDC", 98); } }

        /// <summary>Semtech</summary>
        public static DeviceManufacturer Semtech { get { return new DeviceManufacturer("Semtech", "SEM", 6996); } }

        /// <summary>Silicon Laboratories</summary>
        public static DeviceManufacturer SiLab { get { return new DeviceManufacturer("SILICON LAB", "SIU", 8409); } }

        /// <summary>SkHynix</summary>
        public static DeviceManufacturer SkHynix { get { return new DeviceManufacturer("SK hynix", "SKH", 20093); } }

        /// <summary>Socionext</summary>
        public static DeviceManufacturer Socionext { get { return new DeviceManufacturer("Socionext", "SOY", 20713); } }

        /// <summary>Spansion</summary>
        public static DeviceManufacturer Spansion { get { return new DeviceManufacturer("Spansion", "SPA", 3289); } }

        /// <summary>STMicroelectronics</summary>
        public static DeviceManufacturer Stm { get { return new DeviceManufacturer("STMicroelectronics", "STM", 158); } }

        /// <summary>Texas Instruments</summary>
        public static DeviceManufacturer TexasInstr { get { return new DeviceManufacturer("TI", "TEX", 81); } }

        /// <summary>Toshiba</summary>
        public static DeviceManufacturer Toshiba { get { return new DeviceManufacturer("Toshiba", "TOS", 0x52); } }

        /// <summary>Transcend</summary>
        public static DeviceManufacturer Transcend { get { return new DeviceManufacturer("Transcend", "TRA", 16879); } }

        /// <summary>ZHIXIN</summary>
        public static DeviceManufacturer ZHIXIN { get { return new DeviceManufacturer("ZHIXIN", "ZHN", 21862); } }
        
        /// <summary>SemiDrive</summary>
        public static DeviceManufacturer SemiDrive { get { return new DeviceManufacturer("SemiDrive", "SME", 22111 ); } }
    }
}
