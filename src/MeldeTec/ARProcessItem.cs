/*
 * Holds an AR code with its Id and boolean flags; as a record, two instances compare equal when
 * all property values match.
 */
namespace MeldeTec;

public record ARProcessItem
{
    public int Id { get; set; }
    public string? ArCode { get; set; }
    public bool IsExistCreditLimit { get; set; }
    public bool IsProcessed { get; set; }
    public bool IsExistCreditCard { get; set; }
    public bool IsExistChq { get; set; }
    public bool IsExistTransaction { get; set; }
    public bool IsExistAdvance { get; set; }
}
