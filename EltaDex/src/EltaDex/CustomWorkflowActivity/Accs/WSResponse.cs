/*
 * Holds the service reply's result field, which TerminateAccount reads after JSON parsing.
 */
namespace EltaDex.CustomWorkflowActivity.Accs
{
    public class WSResponse
    {
        private string _result;

        public string result
        {
            get { return _result;}
            set { _result = value;}
        }
    }
}
