namespace SolveLor.Abstractions;

public interface IRepository<T>
{
    T Repository { get; }
}
