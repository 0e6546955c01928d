namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// Handed to every action of a block: an action sets Request to ask the engine for something
    /// when the block ends.
    /// </summary>
    public class ActionResultArguments
    {
        public ActionResultRequest Request { get; set; }
    }
}
