/*
 * Holds project and presentation entries for selection lists, each with a display Label built from
 * its title, client and id.
 */
namespace JallaTo.Services;

public sealed class GarbevelProjectOption
{
    public int Id { get; set; }

    public string? Title { get; set; }

    public string? ClientName { get; set; }

    public string? Status { get; set; }

    public int PresentationCount { get; set; }

    public bool HasModel { get; set; }

    /// <summary>
    /// Example: Title "Tower", ClientName "Client A" and Id 7 give "Tower · Client A (#7)"; without
    /// a title the label is "Project (#7)".
    /// </summary>
    public string Label =>
        $"{(string.IsNullOrWhiteSpace(Title) ? "Project" : string.IsNullOrWhiteSpace(ClientName) ? Title : $"{Title} · {ClientName}")} (#{Id})";
}

public sealed class GarbevelPresentationOption
{
    public int Id { get; set; }

    public string? Title { get; set; }

    public string? ClientName { get; set; }

    public string? Status { get; set; }

    /// <summary>
    /// Without a title the label is "Project #7" with no parentheses, unlike GarbevelProjectOption.
    /// </summary>
    public string Label
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Title))
                return $"Project #{Id}";
            if (!string.IsNullOrWhiteSpace(ClientName))
                return $"{Title} · {ClientName} (#{Id})";
            return $"{Title} (#{Id})";
        }
    }
}
