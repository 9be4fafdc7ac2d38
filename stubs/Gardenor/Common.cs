// Stand-in for the maker's gardenor.lims.common and gardenor.lims.shared libraries, which the
// registry does not serve: only the members this project calls.
using Volo.Abp.Modularity;

namespace gardenor.lims.common
{
    public record Error(string Code, string Message);

    public record ExecutionResult(bool IsSuccess, Error? Error = null, string? Message = null)
    {
        public static ExecutionResult Success(string? message = null) => new(true, null, message);

        public static ExecutionResult Failure(Error error) => new(false, error, error.Message);

        /// <summary>Succeeds when every part succeeded; otherwise fails with the first failure's code and all failure messages.</summary>
        public static ExecutionResult Combine(params ExecutionResult[] results)
        {
            var failures = results.Where(x => !x.IsSuccess).ToList();
            if (failures.Count == 0)
            {
                return Success();
            }
            return Failure(new Error(failures[0].Error?.Code ?? "", string.Join("; ", failures.Select(x => x.Error?.Message ?? x.Message))));
        }
    }
}

namespace gardenor.lims.shared
{
    public class sharedApplicationModule : AbpModule
    {
    }
}
