namespace ElneRen.TunnelCheck
{
    // Where the prober and the responder say what they are doing.
    public interface IStatus
    {
        void Phase(string name);
        void Detail(string text);
        void Warn(string text);
        void Fail(string text);
        void Progress(int percent);
    }
}
