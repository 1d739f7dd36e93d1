namespace SmartClipboardBRIVERIA.CLIP
{
    /// <summary>The hot key kept in the settings file.</summary>
    public class CurKeyBoardTarget
    {
        public bool IsCtrlOn { get; set; }
        public bool IsAltOn { get; set; }
        public bool IsShiftOn { get; set; }
        public string FuncKey { get; set; }
    }
}
