namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Thrown by SaveFileWriter when it refuses a save; the message is reported as it is.
/// </summary>
public class SaveFileException(string message) : Exception(message);
