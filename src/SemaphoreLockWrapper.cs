/*
 * Guards a section with a single-slot semaphore that callers enter by Wait or WaitAsync and leave
 * by Release. A wait gives up after 10 seconds or on cancellation and reports false rather than
 * throwing, so the caller must call Release only after a true result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PulseOxBLE.Ascent.Device {

public class SemaphoreLockWrapper : IDisposable {
	private readonly SemaphoreSlim _lockSem = new SemaphoreSlim( initialCount: 1, maxCount: 1 );
	private readonly string _semaphoreName;
	private readonly int _maxWaitms;

	public SemaphoreLockWrapper( string name ) {
		this._semaphoreName = name;
		this._maxWaitms = 10000;
	}

	public bool Wait() { return Wait( CancellationToken.None ); }
	public bool Wait( CancellationToken cancelToken ) {
		try {
			// SemaphoreSlim signals a timeout by returning false; cancellation arrives as
			// OperationCanceledException.
			if( !this._lockSem.Wait( millisecondsTimeout: this._maxWaitms, cancellationToken: cancelToken ) ) {
				return false;
			}
		} catch( TimeoutException ) { // semaphore timeout
			return false;
		} catch( OperationCanceledException ) { // semaphore cancellation
			return false;
		}
		return true;
	}

	public async Task<bool> WaitAsync() { return await WaitAsync( CancellationToken.None ); }
	public async Task<bool> WaitAsync( CancellationToken cancelToken ) {
		try {
			return await this._lockSem.WaitAsync( millisecondsTimeout: this._maxWaitms, cancellationToken: cancelToken );
		} catch( TimeoutException ) { // semaphore timeout
			return false;
		} catch( OperationCanceledException ) { // semaphore cancellation
			return false;
		}
	}

	public void Release() {
		// Releasing while the slot is free exceeds maxCount 1 and throws SemaphoreFullException.
		_lockSem.Release();
	}

	public void Dispose() {
		Dispose( true );
	}
	private void Dispose( bool disposing ) {
		if( disposing ) {
			_lockSem.Dispose();
		}
	}
} // class
} // namespace
