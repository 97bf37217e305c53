using System.Threading;
using System.Threading.Tasks;

namespace KVMClient.Internal
{
    internal static class CancellationTokenExtensions
    {
        /// <summary>
        /// Returns a task that is cancelled when the token is; it never completes otherwise.
        /// </summary>
        public static Task AsTask(this CancellationToken cancellationToken)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            cancellationToken.Register(() => taskCompletionSource.TrySetCanceled(), false);
            return taskCompletionSource.Task;
        }
    }
}
