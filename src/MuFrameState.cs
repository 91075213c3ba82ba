// The game window's style saved before the frame strips it: .empyrean/window-frame-<pid>.json.
public class MuFrameState
{
    public int ProcessId;
    public long Window;
    public long Style, ExStyle;
    public string At;
}
