/*
 * Tracks user inactivity: callers start the timer and report each interaction, then read
 * IsTimedOut or subscribe to IsTimedOutChanged, which passes a bool.
 */
using System;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IInteractionTimeoutService
    {
        void NotifyAnUserInteraction();

        void StartTimeoutTimer();

        /// <summary>
        /// Gets the IsTimedOut property if no interaction took place within a specific time
        /// </summary>
        bool IsTimedOut { get; }

        /// <summary>
        /// Occurs when IsTimedOut flag changed 
        /// </summary>
        event EventHandler<bool> IsTimedOutChanged;
    }
}
