/*
 * Mutable builder for Feedback objects. It can start from an existing Feedback, collects an
 * overall error, per-key errors and an optional error id, then produces a Feedback or Feedback<T>.
 * The generic subclass also carries a result.
 */
using Obmevia.Collections;
using System.Collections.Generic;

namespace Obmevia.Application
{
	public class FeedbackBuilder
	{
		public FeedbackBuilder(Feedback feedback = null)
		{
			if (feedback != null)
			{
				this.Error = feedback.Error;
				// Errors are copied into a new dictionary only when there are any; otherwise
				// _errors stays null.
				if (feedback.Errors.Count > 0)
				{
					this.Errors = new Dictionary<string, string>();
					feedback.Errors.ForEach(x => this.Errors.Add(x.Key, x.Value));
				}
				// An error id equal to FeedbackErrors.None is left as null instead of being
				// copied.
				if (feedback.ErrorId != FeedbackErrors.None)
				{
					this.ErrorId = feedback.ErrorId;
				}
			}
		}

		protected Dictionary<string, string> _errors;

		public int? ErrorId { get; set; }

		public string Error { get; set; }

		public Dictionary<string, string> Errors
		{
			// Reading Errors creates an empty dictionary on demand. HasError and the output
			// methods read _errors directly, so an empty or absent dictionary counts as no error.
			get => _errors ?? (_errors = new Dictionary<string, string>());
			set => _errors = value;
		}

		/// <summary>
		/// A repeated key replaces the earlier message.
		/// </summary>
		public void AddError(string key, string error) => this.Errors[key] = error;

		public bool HasError => this.Error != null || (_errors != null && _errors.Count > 0);

		public Feedback<T> WithResult<T>(T result) => new Feedback<T>(result, Error, _errors, ErrorId);

		public Feedback ToFeedback() => new Feedback(Error, _errors, ErrorId);

		public static FeedbackBuilder Create(Feedback feedback) => new FeedbackBuilder(feedback);

		public static FeedbackBuilder<T> Create<T>(Feedback<T> feedback) => new FeedbackBuilder<T>(feedback);
	}

	public class FeedbackBuilder<T> : FeedbackBuilder
	{
		public FeedbackBuilder(Feedback<T> feedback = null) : base(feedback)
		{
			if (feedback != null)
			{
				this.Result = feedback.Result;
			}
		}

		public T Result { get; set; }

		/// <summary>
		/// This hides the base method instead of overriding it. Calling ToFeedback through a
		/// FeedbackBuilder-typed reference returns the non-generic Feedback, without the result.
		/// </summary>
		public new Feedback<T> ToFeedback() => new Feedback<T>(this.Result, Error, _errors, this.ErrorId);
	}
}
