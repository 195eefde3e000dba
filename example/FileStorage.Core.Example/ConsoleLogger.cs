using FileStorage.Core.Interfaces;

namespace FileStorage.Core.Example;

/// <summary>
/// The example's own logger, which the example hands in to the library.
/// </summary>
internal sealed class ConsoleLogger : ILocalLogger
{
    public void Error(string message, Exception exception) => Console.Error.WriteLine($"{message}: {exception.Message}");
}
