namespace Melletor.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqIsDemoModeEnabled {
            get {
                return ((bool)(this["AcqIsDemoModeEnabled"]));
            }
            set {
                this["AcqIsDemoModeEnabled"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqAutosaveExcel {
            get {
                return ((bool)(this["AcqAutosaveExcel"]));
            }
            set {
                this["AcqAutosaveExcel"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqAutosaveFolder {
            get {
                return ((string)(this["AcqAutosaveFolder"]));
            }
            set {
                this["AcqAutosaveFolder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Acquisition")]
        public string AcqAutosavePrefix {
            get {
                return ((string)(this["AcqAutosavePrefix"]));
            }
            set {
                this["AcqAutosavePrefix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqAutosaveProject {
            get {
                return ((bool)(this["AcqAutosaveProject"]));
            }
            set {
                this["AcqAutosaveProject"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqAutosaveVaweform {
            get {
                return ((bool)(this["AcqAutosaveVaweform"]));
            }
            set {
                this["AcqAutosaveVaweform"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqComment {
            get {
                return ((string)(this["AcqComment"]));
            }
            set {
                this["AcqComment"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string AcqConstAChannelIntensity {
            get {
                return ((string)(this["AcqConstAChannelIntensity"]));
            }
            set {
                this["AcqConstAChannelIntensity"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string AcqConstBChannelIntensity {
            get {
                return ((string)(this["AcqConstBChannelIntensity"]));
            }
            set {
                this["AcqConstBChannelIntensity"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqConstantAChannel {
            get {
                return ((string)(this["AcqConstantAChannel"]));
            }
            set {
                this["AcqConstantAChannel"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqConstantBChannel {
            get {
                return ((string)(this["AcqConstantBChannel"]));
            }
            set {
                this["AcqConstantBChannel"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public string AcqDecimationFactor {
            get {
                return ((string)(this["AcqDecimationFactor"]));
            }
            set {
                this["AcqDecimationFactor"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string AcqDefaultSweepLength {
            get {
                return ((string)(this["AcqDefaultSweepLength"]));
            }
            set {
                this["AcqDefaultSweepLength"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string AcqDefaultSweepNum {
            get {
                return ((string)(this["AcqDefaultSweepNum"]));
            }
            set {
                this["AcqDefaultSweepNum"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqDelayBetweenQuadrants {
            get {
                return ((bool)(this["AcqDelayBetweenQuadrants"]));
            }
            set {
                this["AcqDelayBetweenQuadrants"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string AcqDelayStart {
            get {
                return ((string)(this["AcqDelayStart"]));
            }
            set {
                this["AcqDelayStart"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqDemultiplexResponse {
            get {
                return ((bool)(this["AcqDemultiplexResponse"]));
            }
            set {
                this["AcqDemultiplexResponse"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqExtendFirstPulse {
            get {
                return ((bool)(this["AcqExtendFirstPulse"]));
            }
            set {
                this["AcqExtendFirstPulse"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public string AcqFirstPulseDuration {
            get {
                return ((string)(this["AcqFirstPulseDuration"]));
            }
            set {
                this["AcqFirstPulseDuration"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string AcqFirstPulseStart {
            get {
                return ((string)(this["AcqFirstPulseStart"]));
            }
            set {
                this["AcqFirstPulseStart"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public double AcqInputRange {
            get {
                return ((double)(this["AcqInputRange"]));
            }
            set {
                this["AcqInputRange"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqModulatedChannel {
            get {
                return ((string)(this["AcqModulatedChannel"]));
            }
            set {
                this["AcqModulatedChannel"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string AcqModulatedChannelIntensity {
            get {
                return ((string)(this["AcqModulatedChannelIntensity"]));
            }
            set {
                this["AcqModulatedChannelIntensity"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AcqMultiplexMode {
            get {
                return ((int)(this["AcqMultiplexMode"]));
            }
            set {
                this["AcqMultiplexMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AcqPlateSize {
            get {
                return ((int)(this["AcqPlateSize"]));
            }
            set {
                this["AcqPlateSize"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public string AcqSamplingRate {
            get {
                return ((string)(this["AcqSamplingRate"]));
            }
            set {
                this["AcqSamplingRate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string AcqSecondPulseDOffset {
            get {
                return ((string)(this["AcqSecondPulseDOffset"]));
            }
            set {
                this["AcqSecondPulseDOffset"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public string AcqSecondPulseDuration {
            get {
                return ((string)(this["AcqSecondPulseDuration"]));
            }
            set {
                this["AcqSecondPulseDuration"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AcqSecondPulseEnabled {
            get {
                return ((bool)(this["AcqSecondPulseEnabled"]));
            }
            set {
                this["AcqSecondPulseEnabled"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("200")]
        public string AcqSecondPulseStart {
            get {
                return ((string)(this["AcqSecondPulseStart"]));
            }
            set {
                this["AcqSecondPulseStart"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AcqSelectedPlateQuadrant {
            get {
                return ((int)(this["AcqSelectedPlateQuadrant"]));
            }
            set {
                this["AcqSelectedPlateQuadrant"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AcqSelectedWells {
            get {
                return ((string)(this["AcqSelectedWells"]));
            }
            set {
                this["AcqSelectedWells"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string BaselineDCOffset {
            get {
                return ((string)(this["BaselineDCOffset"]));
            }
            set {
                this["BaselineDCOffset"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string BaselineExclusionInterval {
            get {
                return ((string)(this["BaselineExclusionInterval"]));
            }
            set {
                this["BaselineExclusionInterval"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#FF1E90FF")]
        public string ConstantAMultiplexColor {
            get {
                return ((string)(this["ConstantAMultiplexColor"]));
            }
            set {
                this["ConstantAMultiplexColor"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#FFFF8C00")]
        public string ConstantBMultiplexColor {
            get {
                return ((string)(this["ConstantBMultiplexColor"]));
            }
            set {
                this["ConstantBMultiplexColor"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Sweep Mode")]
        public string CurrentApplicationMode {
            get {
                return ((string)(this["CurrentApplicationMode"]));
            }
            set {
                this["CurrentApplicationMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CursorInfoBoxVisibility {
            get {
                return ((bool)(this["CursorInfoBoxVisibility"]));
            }
            set {
                this["CursorInfoBoxVisibility"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string DefaultBaseCursorTime {
            get {
                return ((string)(this["DefaultBaseCursorTime"]));
            }
            set {
                this["DefaultBaseCursorTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#ff4e9a06,#ffc88d00,#ffcc0000,#ff204a87,#ffff0000,#ffffa500,#ffffff00,#ff008000,#ff0000ff,#ff4b0082,#ffee82ee")]
        public string DefaultPalette {
            get {
                return ((string)(this["DefaultPalette"]));
            }
            set {
                this["DefaultPalette"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public string DefaultROICursorTime {
            get {
                return ((string)(this["DefaultROICursorTime"]));
            }
            set {
                this["DefaultROICursorTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string DefaultTimeScale {
            get {
                return ((string)(this["DefaultTimeScale"]));
            }
            set {
                this["DefaultTimeScale"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public string EndTresholdDivider {
            get {
                return ((string)(this["EndTresholdDivider"]));
            }
            set {
                this["EndTresholdDivider"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#FFFF0000")]
        public string EventEndCursorColor {
            get {
                return ((string)(this["EventEndCursorColor"]));
            }
            set {
                this["EventEndCursorColor"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#FF008000")]
        public string EventStartCursorColor {
            get {
                return ((string)(this["EventStartCursorColor"]));
            }
            set {
                this["EventStartCursorColor"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("[]")]
        public string ExcitationChannelNames {
            get {
                return ((string)(this["ExcitationChannelNames"]));
            }
            set {
                this["ExcitationChannelNames"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int InitialTrimming {
            get {
                return ((int)(this["InitialTrimming"]));
            }
            set {
                this["InitialTrimming"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string LPFWindowWidth {
            get {
                return ((string)(this["LPFWindowWidth"]));
            }
            set {
                this["LPFWindowWidth"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string StartCursorOffsetInMs {
            get {
                return ((string)(this["StartCursorOffsetInMs"]));
            }
            set {
                this["StartCursorOffsetInMs"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public string StartTresholdDivider {
            get {
                return ((string)(this["StartTresholdDivider"]));
            }
            set {
                this["StartTresholdDivider"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseMinimumMethodCheckbox {
            get {
                return ((bool)(this["UseMinimumMethodCheckbox"]));
            }
            set {
                this["UseMinimumMethodCheckbox"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public float WakeUpDelay {
            get {
                return ((float)(this["WakeUpDelay"]));
            }
            set {
                this["WakeUpDelay"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double ZoomDelta {
            get {
                return ((double)(this["ZoomDelta"]));
            }
            set {
                this["ZoomDelta"] = value;
            }
        }
    }
}
