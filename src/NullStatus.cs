/*
 * Implements IStatus with methods that discard every phase, detail, warning, failure and progress
 * report, so code can report without first checking for a sink.
 */
namespace ElneRen.TunnelCheck
{
    // A status sink that shows nothing.
    public sealed class NullStatus : IStatus
    {
        public void Phase(string name)
        {
        }

        public void Detail(string text)
        {
        }

        public void Warn(string text)
        {
        }

        public void Fail(string text)
        {
        }

        public void Progress(int percent)
        {
        }
    }
}
