/*
 * Carries an operation's outcome as an error id, a message and a per-field error map, and
 * Feedback<T> adds a value to these. When no id is given, the base constructor derives one, and
 * every factory goes through the constructors, so that rule holds for all instances. Success just
 * means an id of zero. Equality and text output use these fields, and Transform maps a successful
 * value while passing a failure through unchanged.
 */
using Obmevia.Collections;
using Obmevia.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obmevia.Application
{
    [JsonConverter(typeof(JsonNetConverter))]
    public class Feedback : IEquatable<Feedback>
    {
        private readonly int _errorId;
        private readonly string _error;
        private readonly Dictionary<string, string> _errors;

        [SerializeConstructor]
        public Feedback(string error = null, IDictionary<string, string> errors = null, int? errorId = null)
        {
            _error = error;
            // Copies the caller's map so later changes to it cannot alter this instance; a null
            // map becomes one shared empty dictionary, which Errors exposes only as read-only.
            _errors = errors != null ? new Dictionary<string, string>(errors) : _emptyErrors;
            // An explicit id always wins, even zero when errors are present. Otherwise field
            // errors give 440, a bare message gives 400 and nothing gives 0, so new Feedback("x")
            // is a failure with id 400.
            if (errorId != null)
            {
                _errorId = errorId.Value;
            }
            else if (_errors.Count > 0)
            {
                _errorId = FeedbackErrors.ParameterInvalid;
            }
            else if (error != null)
            {
                _errorId = FeedbackErrors.RequestError;
            }
            else
            {
                _errorId = FeedbackErrors.None;
            }
        }

        public int ErrorId => _errorId;
        public IReadOnlyDictionary<string, string> Errors => _errors;
        public string Error => _error;
        public bool Success => _errorId == FeedbackErrors.None;
        /// <summary>
        /// Marked for the serializer; it projects only Error, Errors and ErrorId.
        /// </summary>
        [SerializeFake]
        // ReSharper disable once UnusedMember.Local
        private static object SerializeFake(Feedback item) => new { item.Error, item.Errors, item.ErrorId };

        public bool Equals(Feedback other)
        {
            if (other == null) return false;
            // The exact type check stops a plain Feedback from equalling a Feedback<T> that
            // carries the same error data.
            if (GetType() != other.GetType()) return false;
            if (_error != other._error) return false;
            // When both share one map, typically the shared empty one, no entry-by-entry
            // comparison is needed.
            if (ReferenceEquals(_errors, other._errors)) return _errorId == other._errorId;

            // Equal counts plus every key found with an equal value means both maps hold the same
            // pairs, whatever their order.
            return _errors.Count == other._errors.Count
                   && _errors.Keys.All(key => other._errors.TryGetValue(key, out var otherValue) && _errors[key] == otherValue)
                   && _errorId == other._errorId;
        }
        public override bool Equals(object obj) => Equals(obj as Feedback);
        public override int GetHashCode() => (_error ?? "").GetHashCode() ^ _errors.Count ^ _errorId;
        public override string ToString()
        {
            if (Success) return $"({ErrorId}: Success)";
            return $"({ErrorId}: {FeedbackErrors.GetDescription(ErrorId)}, Error={Error}, Errors = ({Errors.Select(x => x.Key + "=" + x.Value).JoinAsString(",")}))";
        }

        public static Feedback<T> FromResult<T>(T result)
        {
            return new Feedback<T>(result);
        }

        /// <summary>
        /// Keeps this instance's id, message and field errors, so a failure stays a failure once a
        /// value is attached.
        /// </summary>
        public Feedback<T> WithResult<T>(T result)
        {
            return new Feedback<T>(result, Error, _errors, ErrorId);
        }
        public static Feedback<T> FromError<T>(int errorId, string errorMessage = null)
        {
            return Feedback<T>.FromError(errorId, errorMessage);
        }


        private static readonly Dictionary<string, string> _emptyErrors = new Dictionary<string, string>();
    }

    [JsonConverter(typeof(JsonNetConverter))]
    public sealed class Feedback<T> : Feedback, IEquatable<Feedback<T>>
    {
        private readonly T _result;
        [SerializeConstructor]
        public Feedback(T result, string error = null, IDictionary<string, string> errors = null, int? errorId = null) : base(error, errors, errorId)
        {
            _result = result;
        }

        public T Result => _result;
        [SerializeFake]
        // ReSharper disable once UnusedMember.Local
        private static object SerializeFake(Feedback<T> item) => new { item.Result, item.Error, item.Errors, item.ErrorId };

        public bool Equals(Feedback<T> other)
        {
            return base.Equals(other) && EqualityComparer<T>.Default.Equals(_result, other._result);
        }

        public override bool Equals(object obj) => Equals(obj as Feedback<T>);

        public override int GetHashCode()
        {
            return base.GetHashCode() * 397 ^ EqualityComparer<T>.Default.GetHashCode(_result);
        }
        public override string ToString()
        {
            // A failure prints only the base text, never the Result.
            if (!Success) return base.ToString();
            return base.ToString() + ": " + Result;
        }

        public static new Feedback<T> FromError(int errorId, string errorMessage = null)
        {
            // The id is passed explicitly and used as given; a missing message falls back to the
            // id's description, and the value is default(T).
            return new Feedback<T>(default(T), errorMessage ?? FeedbackErrors.GetDescription(errorId), null, errorId);
        }

        public Feedback<TOutput> Transform<TOutput>(Func<T, TOutput> transform)
        {
            // The cast works because Errors is backed by a Dictionary, which the constructor
            // copies again; on failure the transform is never called.
            if (!Success) return new Feedback<TOutput>(default(TOutput), Error, (IDictionary<string, string>)Errors, ErrorId);
            // The output is built from the value alone, so it gets id 0 and no errors.
            return Application.Feedback.FromResult(transform(Result));
        }
    }
}
