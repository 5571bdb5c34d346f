/*
 * Runs an async delegate to completion and blocks the calling thread for its result. Each delegate
 * is started on the default thread-pool scheduler, its returned task is unwrapped, and then it is
 * waited on synchronously.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;


namespace PulseOxBLE.Ascent.Device {

public static class AsyncHelper {
	private static readonly TaskFactory _taskFactory = new TaskFactory(
		CancellationToken.None,
		TaskCreationOptions.None,
		TaskContinuationOptions.None,
		TaskScheduler.Default
	);

	[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Rethrows exception." )]
	public static TResult RunSync<TResult>( System.Func<Task<TResult>> func ) {
		// GetAwaiter().GetResult() rethrows the delegate's own exception rather than wrapping it
		// in an AggregateException.
		return _taskFactory.StartNew( func ).Unwrap().GetAwaiter().GetResult();
	}

	[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Rethrows exception." )]
	public static void RunSync( System.Func<Task> func ) {
		_taskFactory.StartNew( func ).Unwrap().GetAwaiter().GetResult();
	}
} // class
} // namespace
