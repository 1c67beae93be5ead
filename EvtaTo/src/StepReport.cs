/*
 * Records one setup step's name, its outcome and detail text.
 */
namespace Ixrovo
{
    internal class StepReport
    {
        public string Name;
        public StepResult Result;
        public string Detail;
    }

    internal enum StepResult { Done, Skipped, Failed }
}
