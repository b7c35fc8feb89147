/*
 * Stand-in for pylon .NET's parameter names: typed name objects and the PLCamera, PLUsbCamera and
 * PLCameraInstance lists the program uses. A parameter is found by its Name string, so
 * PLCamera.AcquisitionMode and PLUsbCamera.AcquisitionMode reach the same parameter.
 */
namespace Basler.Pylon
{
    public abstract class ParameterName
    {
        protected ParameterName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class IntegerName : ParameterName
    {
        public IntegerName(string name) : base(name) { }
    }

    public class FloatName : ParameterName
    {
        public FloatName(string name) : base(name) { }
    }

    public class BooleanName : ParameterName
    {
        public BooleanName(string name) : base(name) { }
    }

    public class StringName : ParameterName
    {
        public StringName(string name) : base(name) { }
    }

    public class EnumName : ParameterName
    {
        public EnumName(string name) : base(name) { }
    }

    public sealed class AcquisitionModeName : EnumName
    {
        public readonly string SingleFrame = "SingleFrame";
        public readonly string Continuous = "Continuous";
        public AcquisitionModeName() : base("AcquisitionMode") { }
    }

    public sealed class AutoFunctionName : EnumName
    {
        /// <summary>
        /// Only Off is named here, while pylon's auto-function names also carry Once and Continuous
        /// values.
        /// </summary>
        public readonly string Off = "Off";
        public AutoFunctionName(string name) : base(name) { }
    }

    public sealed class DemosaicingModeName : EnumName
    {
        public readonly string BaslerPGI = "BaslerPGI";
        public DemosaicingModeName() : base("DemosaicingMode") { }
    }

    public sealed class PixelFormatName : EnumName
    {
        public readonly string BayerRG8 = "BayerRG8";
        public readonly string BayerBG8 = "BayerBG8";
        public PixelFormatName() : base("PixelFormat") { }
    }

    public sealed class BalanceRatioSelectorName : EnumName
    {
        public readonly string Red = "Red";
        public readonly string Green = "Green";
        public readonly string Blue = "Blue";
        public BalanceRatioSelectorName() : base("BalanceRatioSelector") { }
    }

    public sealed class ColorAdjustmentSelectorName : EnumName
    {
        public readonly string Magenta = "Magenta";
        public ColorAdjustmentSelectorName() : base("ColorAdjustmentSelector") { }
    }

    /// <summary>
    /// PLCamera here holds only AcquisitionMode, whereas pylon's PLCamera lists the full set of
    /// camera parameter names.
    /// </summary>
    public static class PLCamera
    {
        public static readonly AcquisitionModeName AcquisitionMode = new AcquisitionModeName();
    }

    public static class PLCameraInstance
    {
        /// <summary>
        /// PLCameraInstance here holds only OutputQueueSize; pylon's version also names other
        /// instance settings, such as MaxNumBuffer.
        /// </summary>
        public static readonly IntegerName OutputQueueSize = new IntegerName("OutputQueueSize");
    }

    /// <summary>
    /// Imported with "using static" by the program, so it holds parameter names only.
    /// </summary>
    public static class PLUsbCamera
    {
        public static readonly IntegerName Width = new IntegerName("Width");
        public static readonly IntegerName Height = new IntegerName("Height");
        public static readonly BooleanName CenterX = new BooleanName("CenterX");
        public static readonly BooleanName CenterY = new BooleanName("CenterY");
        public static readonly FloatName BalanceRatio = new FloatName("BalanceRatio");
        public static readonly FloatName SharpnessEnhancement = new FloatName("SharpnessEnhancement");
        public static readonly FloatName NoiseReduction = new FloatName("NoiseReduction");
        public static readonly FloatName ExposureTime = new FloatName("ExposureTime");
        public static readonly FloatName Gain = new FloatName("Gain");
        public static readonly FloatName ColorAdjustmentHue = new FloatName("ColorAdjustmentHue");
        public static readonly FloatName ColorAdjustmentSaturation = new FloatName("ColorAdjustmentSaturation");
        public static readonly StringName DeviceModelName = new StringName("DeviceModelName");
        public static readonly StringName DeviceSerialNumber = new StringName("DeviceSerialNumber");
        public static readonly AcquisitionModeName AcquisitionMode = new AcquisitionModeName();
        public static readonly AutoFunctionName GainAuto = new AutoFunctionName("GainAuto");
        public static readonly AutoFunctionName ExposureAuto = new AutoFunctionName("ExposureAuto");
        public static readonly DemosaicingModeName DemosaicingMode = new DemosaicingModeName();
        public static readonly PixelFormatName PixelFormat = new PixelFormatName();
        public static readonly BalanceRatioSelectorName BalanceRatioSelector = new BalanceRatioSelectorName();
        public static readonly ColorAdjustmentSelectorName ColorAdjustmentSelector = new ColorAdjustmentSelectorName();
    }
}
