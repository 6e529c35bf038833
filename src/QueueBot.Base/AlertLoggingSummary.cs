using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Chime.Enums;

namespace QueueBot.Base
{
    /// <summary>
    /// Stores a running list of failures followed by anything failed that was processed, the total
    /// amount of recipients to process, the amount that have been processed. It also provides a 
    /// timestamp for when conversations are expected to be over (which is about the max time it 
    /// takes for a conversation to either close or time out)
    /// </summary>
    public class AlertLoggingSummary
    {
        private readonly ConcurrentDictionary<string, List<string>> _failures = new ConcurrentDictionary<string, List<string>>();
        private readonly ConcurrentQueue<string> _recipientsProcessed = new ConcurrentQueue<string>();
        private readonly StringBuilder _loggingStory;
        private readonly ConcurrentDictionary<string, PresenceAvailability> _recipientsTotal;
        public readonly TimeSpan Begin;
        public TimeSpan TotalTimeGettingPresence;
        public TimeSpan End;

        public AlertLoggingSummary(Dictionary<string, PresenceAvailability> recipientsTotal, TimeSpan begin, string story)
        {
            if (recipientsTotal == null)
            {
                _recipientsTotal = new ConcurrentDictionary<string, PresenceAvailability>();
            }
            else
            {
                // Copies the caller's dictionary, so presence updates here never reach it. A null
                // input leaves zero recipients, which makes Done true straight away.
                _recipientsTotal = new ConcurrentDictionary<string, PresenceAvailability>(recipientsTotal);
            }
            Begin = begin;
            _loggingStory = new StringBuilder(story);
        }

        public void AppendToLoggingStory(string newMessage)
        {
            lock (StringBuilderLock)
            {
                _loggingStory.Append(newMessage);
            } 
        }

        public string GetLoggingStory()
        {
            lock (StringBuilderLock)
            {
                return _loggingStory.ToString();                
            }
        }

        /// <summary>
        /// Static, so appends to every summary instance wait on the same lock.
        /// </summary>
        static readonly object StringBuilderLock = new object();

        public List<KeyValuePair<string, PresenceAvailability>> PendingRecipients()
        {
            // A recipient stays pending until its name has been enqueued at least once. Contains
            // scans the whole queue for each recipient.
            return 
                (from kvp in _recipientsTotal where !_recipientsProcessed.Contains(kvp.Key) select kvp)
                .ToList();
        }

        public int ProcessedRecipients => _recipientsProcessed.Count;
        public int TotalRecipients => _recipientsTotal.Count;
        public bool Done => ProcessedRecipients == TotalRecipients;
        /// <summary>
        /// End is zero until set, so Begin 5s gives -5s.
        /// </summary>
        public TimeSpan Elapsed => End - Begin;

        public void ProcessRecipient(string recipient)
        {
            _recipientsProcessed.Enqueue(recipient);
        }

        /// <summary>
        /// If the recipient hasn't yet had a failure, it adds that user with that failure
        /// reason to the failures dictionary. Otherwise it adds the failure reason to 
        /// the failures dictionary's recipients's failure reasons list.
        /// </summary>
        public void AddFailure(string recipient, string failureReason)
        {
            var failureList = new List<string> { failureReason };
            // AddOrUpdate can run the update delegate more than once under contention, so it
            // builds a new list instead of adding to oldValue. Reasons "a" then "b" give ["a",
            // "b"].
            _failures.AddOrUpdate(recipient, failureList,
                (key, oldValue) => oldValue.Concat(failureList).ToList());
        }

        public List<string> GetFailuresFor(string recipient)
        {
            if (_failures.TryGetValue(recipient, out var failuresList))
            {
                // This is the stored list. Later failures replace it with a new list, so this copy
                // does not grow.
                return failuresList;
            }
            
            return new List<string>();
        }

        /// <summary>
        /// Sets the presence, but it will not set a presence that doesn't exist.
        /// Therefore, getting the presence of someone the background service isn't actively
        /// monitoring will not guarantee that you will get the presence
        /// </summary>
        public void SetLastPresenceFor(string recipient, PresenceAvailability presence)
        {
            // Only names given to the constructor are updated, so TotalRecipients never grows.
            if (_recipientsTotal.ContainsKey(recipient))
            {
                _recipientsTotal[recipient] = presence;
            }
        }
    }
}
