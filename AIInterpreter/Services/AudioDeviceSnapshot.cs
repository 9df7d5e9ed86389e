/*
 * The active Windows capture and render endpoints and the default of each, read at one moment.
 * The signature changes whenever any of them changes, so two reads can be compared cheaply.
 */
namespace AIInterpreter.Services;

public sealed record AudioDeviceSnapshot(
    IReadOnlyList<(string Id, string Name)> Inputs,
    IReadOnlyList<(string Id, string Name)> Outputs,
    string? DefaultInput,
    string? DefaultOutput)
{
    public string Signature => string.Join("|", Inputs.Select(x => "in:" + x.Id + "=" + x.Name)
        .Concat(Outputs.Select(x => "out:" + x.Id + "=" + x.Name))
        .Append("default-in:" + DefaultInput).Append("default-out:" + DefaultOutput));
}
