/*
 * Runs log-zip downloads in the background and hands them out later by operation ID through one
 * shared instance. QueueZipDownload starts the zip on the thread pool, stores its task under a new
 * GUID and returns that GUID. The caller polls CheckForCompletion, then fetches the response with
 * GetDownload, which removes the entry. Every dictionary access goes through a lock on the
 * dictionary itself, because the timed removal runs on another thread. An entry that is never
 * fetched is dropped ten minutes after its task finishes.
 */
using ChimeSH.Modules;
using log4net;
using Nancy;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ChimeSH.Model.Logs
{
	public class LogDownloadManager
	{
		#region Fields
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		private static readonly Lazy<LogDownloadManager> Lazy = new Lazy<LogDownloadManager>(() => { return new LogDownloadManager(); });

		/// <summary>
		/// Maps each operation ID to its zip task; an entry lives from queueing until GetDownload
		/// takes it or the post-completion timeout removes it, whichever comes first.
		/// </summary>
		private readonly Dictionary<Guid, Task<Response>> _pendingZipResponses = new Dictionary<Guid, Task<Response>>();

		private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
		#endregion

		#region Constructor
		private LogDownloadManager() { }
		#endregion

		#region Methods
		public static LogDownloadManager Instance => Lazy.Value;

		public Guid QueueZipDownload(LogZipModel model)
		{
			var operationId = System.Guid.NewGuid();
			Log.Debug($"Queueing log download for operation {operationId} filename: {model.ZipFileName}");

			// The zip is built inside the task, so queueing returns at once and any failure is
			// held in the task rather than thrown here.
			Task<Response> zipResponseTask = Task.Run(() => NancyUtils.ZipResponse(model.CreateZip(), model.ZipFileName));
			lock (_pendingZipResponses)
			{
				_pendingZipResponses.Add(operationId, zipResponseTask);
			}
			// ContinueWith runs whether the task succeeded or faulted, so the ten-minute removal
			// timer starts once the zip task ends in either state.
			zipResponseTask.ContinueWith(task1 => Task.Delay(DownloadTimeout).ContinueWith(task2 =>
			{
				RemoveQueuedDownload(operationId);
			}));

			return operationId;
		}

		public bool CheckForCompletion(Guid operationId)
		{
			// An unknown ID throws rather than returning false, so callers can tell an expired or
			// never-queued download from one still running.
			if (TryGetPending(operationId, out Task<Response> responseTask))
			{
				if (responseTask.IsCompleted)
				{
					return true;
				}
				return false;
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(operationId), $"No pending download with operation ID {operationId}");
			}
		}

		public Response GetDownload(Guid operationId)
		{
			if (TryGetPending(operationId, out Task<Response> responseTask))
			{
				if (responseTask.IsCompleted)
				{
					// The entry is removed before Result is read, so a faulted task throws its
					// AggregateException here and cannot be fetched a second time.
					RemoveQueuedDownload(operationId);
					return responseTask.Result;
				}
				else
				{
					throw new ArgumentOutOfRangeException(nameof(operationId), $"Download with operation ID {operationId} has not completed");
				}
			}
			else
			{
				throw new ArgumentOutOfRangeException(nameof(operationId), $"No pending download with operation ID {operationId}");
			}
		}

		private bool TryGetPending(Guid operationId, out Task<Response> responseTask)
		{
			lock (_pendingZipResponses)
			{
				return _pendingZipResponses.TryGetValue(operationId, out responseTask);
			}
		}

		private void RemoveQueuedDownload(Guid operationId)
		{
			bool removed;
			lock (_pendingZipResponses)
			{
				removed = _pendingZipResponses.Remove(operationId);
			}
			if (removed)
			{
				Log.Debug($"Removed queued log download for operation {operationId}");
			}
		}
		#endregion
	}
}
