namespace EvveVex.SmartDeployment.Engine.Model.Config
{
    /// <summary>
    /// A configuration that copies itself: what it stores is restored into a new one.
    /// </summary>
    public class CloneableConfiguration<T> : ConfigurationBase
        where T : ConfigurationBase, new()
    {
        public T Clone()
        {
            var clone = new T();
            RestorePairs(clone, GetPairs(this));
            return clone;
        }
    }
}
