/// <summary>One line of a visitor's thought bubble: what it is about, whether it pleases, and its words.</summary>
public sealed class VisitorThought
{
    public VisitorThoughtIcon Icon { get; }
    public bool Positive { get; }
    public string Text { get; }

    public VisitorThought(VisitorThoughtIcon icon, bool positive, string text)
    {
        Icon = icon;
        Positive = positive;
        Text = text ?? "";
    }
}
