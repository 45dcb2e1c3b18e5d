// Stand-in for the CS-Script library (CSScriptLib), which is not served for net48: only the
// members that SyncManager calls.
namespace CSScriptLib
{
    public class EvaluatorConfig
    {
        public EvaluatorEngine Engine { get; set; }
    }
}
