/*
 * Tracks one AP code's processing state and three existence flags, keyed by Id.
 */
namespace MeldeTec;

public record APProcessItem
{
    public int Id { get; set; }
    public string? ApCode { get; set; }
    public bool IsProcessed { get; set; }
    public bool IsExistChq { get; set; }
    public bool IsExistTransaction { get; set; }
    public bool IsExistAdvance { get; set; }
}
