/*
 * Holds an error code together with its message text, both set once in the constructor and exposed
 * read-only.
 */
namespace Zalsaria.Dialogs
{
    public class ProgressWindowError
    {
        public ProgressWindowError(ProgressWindowErrorCode error, string errorStr)
        {
            this.Error = error;
            this.ErrorStr = errorStr;
        }

        public ProgressWindowErrorCode Error { get; }

        public string ErrorStr { get; }
    }

}
