/*
 * Turns FluentResults results into ResultDto objects by copying each error's message, so success
 * follows from an empty error list.
 */
using FluentResults;

namespace Melteria.Shared.Common;

public static class ResultDtoExtensions
{
    public static ResultDto ToResultDto(this Result result)
    {
        return new ResultDto { Errors = ErrorMessages(result) };
    }

    public static ResultDto<T> ToResultDto<T>(this Result<T> result)
    {
        // FluentResults throws when Value is read on a failed result, so a failure gets the
        // default value instead.
        return new ResultDto<T>
        {
            Errors = ErrorMessages(result),
            Value = result.IsSuccess ? result.Value : default
        };
    }

    private static List<string> ErrorMessages(IResultBase result)
    {
        return result.Errors.Select(x => x.Message).ToList();
    }
}
