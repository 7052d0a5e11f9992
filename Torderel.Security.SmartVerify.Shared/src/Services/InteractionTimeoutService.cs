using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Windows.Threading;

namespace Torderel.Security.SmartVerify.Shared.Services
{
	/// <summary>
	/// Provides interaction timeout handling which is based on a user inactivity timer.
	/// </summary>
	public class InteractionTimeoutService : IInteractionTimeoutService, IDisposable
	{
		#region Private members
		private readonly ILogger<InteractionTimeoutService> logger;
		private bool isDisposed;
		private bool isTimedOut;
		private readonly DispatcherTimer expiredTimer;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="InteractionTimeoutService"/> class.
		/// </summary>
		/// <param name="logger">Logger instance.</param>
		/// <param name="options">Options detailing expiry.</param>
		/// <exception cref="ArgumentNullException">options</exception>
		public InteractionTimeoutService(ILogger<InteractionTimeoutService> logger, IOptions<InteractionTimeoutServiceOptions> options)
		{
			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}

			this.logger = logger;
			// Starts timed out, so interactions do not restart the timer until StartTimeoutTimer
			// is called. The field is still false here, so IsTimedOutChanged fires, but no handler
			// can be attached yet.
			this.IsTimedOut = true;

			// Setup the timer.
			expiredTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMinutes(options.Value.InteractionTimeout),
			};

			expiredTimer.Tick += OnExpiredTimerTick;
		}
		#endregion

		#region IInteractionTimeoutService implementation
		/// <summary>
		/// Notify of a new user-interaction.
		/// </summary>
		public void NotifyAnUserInteraction()
		{
			logger.LogInformation(nameof(this.NotifyAnUserInteraction));

			// Interactions are ignored once timed out; only StartTimeoutTimer clears the flag and
			// rearms the timer.
			if (!this.IsTimedOut)
			{
				// Restart the timer.
				this.expiredTimer.Stop();
				this.expiredTimer.Start();
			}
		}

		/// <summary>
		/// Starts the timeout timer.
		/// </summary>
		public void StartTimeoutTimer()
		{
			logger.LogInformation(nameof(this.StartTimeoutTimer));

			this.IsTimedOut = false;
			this.expiredTimer.Start();
		}

		/// <summary>
		/// Gets a value indicating whether the interaction has timed out.
		/// </summary>
		public bool IsTimedOut
		{
			get
			{
				return this.isTimedOut;
			}

			private set
			{
				// IsTimedOutChanged is raised only when the value actually changes, so repeated
				// timeouts do not notify twice.
				if (!object.Equals(this.isTimedOut, value))
				{
					this.isTimedOut = value;
					this.IsTimedOutChanged?.Invoke(this, value);
				}
			}
		}

		/// <summary>
		/// Occurs when the value of <see cref="IsTimedOut"/> changed.
		/// </summary>
		public event EventHandler<bool> IsTimedOutChanged;
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Dispose the resources.
		/// </summary>
		public void Dispose()
		{
			logger.LogInformation(nameof(this.Dispose));
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release all resources used by the current instance of the <see cref="InteractionTimeoutService"/> class.
		/// </summary>
		/// <param name="disposing">If true, indicates that the Dispose method was called.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !this.isDisposed)
			{
				this.expiredTimer.Stop();
				this.expiredTimer.Tick -= this.OnExpiredTimerTick;
				this.isDisposed = true;
			}
		}
		#endregion

		#region Private methods.
		private void OnExpiredTimerTick(object sender, EventArgs e)
		{
			// Timer expired, set to bypass smart card communication.
			this.IsTimedOut = true;
			this.expiredTimer.Stop();
		}
		#endregion
	}
}
