namespace EnterpriseDT.Util
{
    /// <summary>
    /// Turns a list item into its text (CommaSeparatedList).
    /// </summary>
    public delegate string ItemToString<T>(T item);

    /// <summary>
    /// Turns a text back into a list item (CommaSeparatedList).
    /// </summary>
    public delegate T ItemParser<T>(string text);
}
