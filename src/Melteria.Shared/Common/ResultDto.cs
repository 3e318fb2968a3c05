namespace Melteria.Shared.Common;

/// <summary>The outcome of an application service call: a success has no errors.</summary>
public class ResultDto
{
    public List<string> Errors { get; set; } = new();

    public bool IsSuccess => Errors.Count == 0;
}

public class ResultDto<T> : ResultDto
{
    public T Value { get; set; }
}
