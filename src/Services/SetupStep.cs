/*
 * Describes one setup step by its name and description, its progress percent and whether it is
 * complete.
 */
namespace AstroHybrid.App.Services
{
    public class SetupStep
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int ProgressPercent { get; set; }
        public bool IsComplete { get; set; }
    }
}
