namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// The text an action shows beside its result, with an optional link. A string converts to
    /// standard details and back to its text.
    /// </summary>
    public class ActionDetails
    {
        public string Text { get; set; }

        public string Link { get; set; }

        public ActionDetailsType Type { get; set; }

        public static implicit operator ActionDetails(string text) => new ActionDetails { Text = text };

        public static implicit operator string(ActionDetails details) => details?.Text;

        public override string ToString() => Text;
    }
}
