namespace SolveLor.Abstractions;

public interface IDbContext<T>
{
    T Database { get; }
}
