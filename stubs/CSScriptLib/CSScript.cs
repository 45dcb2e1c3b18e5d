// Stand-in for the CS-Script library (CSScriptLib), which is not served for net48: only the
// members that SyncManager calls.
namespace CSScriptLib
{
    public static class CSScript
    {
        public static EvaluatorConfig EvaluatorConfig { get; } = new EvaluatorConfig();

        /// <summary>
        /// A new evaluator, with no references yet.
        /// </summary>
        public static Evaluator Evaluator
        {
            get { return new Evaluator(); }
        }
    }
}
