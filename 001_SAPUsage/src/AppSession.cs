/*
 * Holds an app session identifier as a plain settable string.
 */
namespace SAP.Usage
{
    internal sealed class AppSession
    {
        
        public string AppSessionId { get; set; }
    }
}
