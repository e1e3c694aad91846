/*
 * Holds the result of checking some input: whether it was valid, an error text and which
 * ActionType should follow. The constructor and SetAction set these three together;
 * IsVerificationRequired is set on its own.
 */
namespace CynoTo.Desktop
{
   public class ActionToPerform
    {
        public ActionToPerform(bool isInputValid=true,string error="",ActionType actionDetail=ActionType.None)
        {
            SetAction(isInputValid, error, actionDetail);
        }

        public ActionType ActionDetail { get; set; }

        public bool IsInputValid { get; set; }
        
        public string Error { get; set; }
        
        /// <summary>
        /// Neither the constructor nor SetAction touches this, so it keeps its value when an
        /// instance is reused through SetAction.
        /// </summary>
        public bool IsVerificationRequired { get; set; }

        public void SetAction(bool isInputValid = true, string error = "", ActionType actionDetail = ActionType.None)
        {
            IsInputValid = isInputValid;
            Error = error;
            ActionDetail = actionDetail;
        }
    }
}
