using System;

namespace GaltaVo
{
    /// <summary>
    /// An error whose text is the resource ResourceName; the message carries the details.
    /// </summary>
    public class TranslatableException : Exception
    {
        public string ResourceName { get; }

        public TranslatableException(string resourceName)
            : this(resourceName, null, null)
        {
        }

        public TranslatableException(string resourceName, string details)
            : this(resourceName, details, null)
        {
        }

        public TranslatableException(string resourceName, string details, Exception inner)
            : base(string.IsNullOrEmpty(details) ? resourceName : details, inner)
        {
            ResourceName = resourceName;
        }

        /// <summary>
        /// The first resource key from the outside in, through aggregates and inner exceptions;
        /// "rkErrorCanceled" for a cancellation without one; else an empty pattern. The details
        /// are the message and stack of the exception given.
        /// </summary>
        public static (string translationPattern, string details) QueryContents(Exception ex)
        {
            string details = $"{ex?.Message}{Environment.NewLine}{ex?.StackTrace}";
            var translatable = Find<TranslatableException>(ex);
            if (translatable is not null)
            {
                return (translatable.ResourceName, details);
            }
            if (Find<OperationCanceledException>(ex) is not null)
            {
                return ("rkErrorCanceled", details);
            }
            return (string.Empty, details);
        }

        private static T Find<T>(Exception ex) where T : Exception
        {
            if (ex is null || ex is T)
            {
                return ex as T;
            }
            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var found = Find<T>(inner);
                    if (found is not null)
                        return found;
                }
                return null;
            }
            return Find<T>(ex.InnerException);
        }
    }
}
