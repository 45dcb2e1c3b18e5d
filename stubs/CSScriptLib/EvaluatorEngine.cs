// Stand-in for the CS-Script library (CSScriptLib), which is not served for net48: only the
// members that SyncManager calls.
namespace CSScriptLib
{
    /// <summary>
    /// The compiler that evaluates scripts: here always Mono's own C# compiler.
    /// </summary>
    public enum EvaluatorEngine
    {
        Mono
    }
}
