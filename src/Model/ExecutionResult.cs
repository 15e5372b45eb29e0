/*
 * Carries an operation's output payload and its status text as plain strings.
 */
namespace Esigner.Model;

public class ExecutionResult
{
    public string Data { get; set; }
    public string Message { get; set; }
}
