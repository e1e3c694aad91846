/*
 * Mutable outcome holder: Success sets IsSuccesful and clears Reason, while Failure clears the
 * flag and stores the given reason.
 */
namespace CynoTo.Desktop
{
    public class FuncResult
    {
        public bool IsSuccesful { get; set; }
        //optionally a failure has a reason
        public string Reason { get; set; }

        public void Success()
        {
            IsSuccesful = true;
            Reason = null;
        }

        public void Failure(string reason)
        {
            IsSuccesful = false;
            Reason = reason;
        }

    }


}
