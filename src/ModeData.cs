namespace Bill_Book_Auto_Calculate;

/// <summary>
/// mode.json: Mode is "online" or "offline".
/// </summary>
public class ModeData
{
    public string Mode { get; set; } = "";
    public DateTime UpdatedAtUtc { get; set; }
}
