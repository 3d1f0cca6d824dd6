namespace SolveLor.Entities.Models;

public abstract class BaseEntity
{
    public int Id { get; set; }
}
