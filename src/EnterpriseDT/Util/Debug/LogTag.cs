namespace EnterpriseDT.Util.Debug
{
    /// <summary>
    /// Marks the log messages of one connection or component.
    /// </summary>
    public interface ILogTag
    {
        string Tag { get; }
    }

    public class LogTag : ILogTag
    {
        private string tag;

        public LogTag(string tag)
        {
            this.tag = tag;
        }

        public string Tag
        {
            get { return tag; }
        }

        public override string ToString()
        {
            return tag;
        }
    }
}
