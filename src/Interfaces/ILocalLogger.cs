namespace FileStorage.Core.Interfaces;

/// <summary>
/// The logger of the library's caller. The library reports the errors, which it handles itself, through it.
/// </summary>
public interface ILocalLogger
{
    void Error(string message, Exception exception);
}
