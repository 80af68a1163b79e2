/*
 * Defines exception types that carry extra data along with their message. The data is a
 * notification title for info and warning cases, the booking behind a new-booking failure, a
 * postponement length, the booking or resource behind an authentication failure, and a forced
 * log-off flag. NewBookingInfoException and NewBookingWarningException derive from
 * NewBookingException, so a handler that catches the base type also receives both variants and can
 * read Booking and NotificationTitle. Every property has a private setter and is assigned only in
 * constructors.
 */
using IrisUserAgent.Entities;
using System;

namespace IrisUserAgent.Exceptions
{
	public class EndSessionException : Exception
	{
		public EndSessionException(string message) : base(message) {}
	}

	/// <summary>
	/// Shaped exactly like ApplicationWarningException, so a handler can tell the two apart only by
	/// their type.
	/// </summary>
	public class ApplicationInfoException : ApplicationException
	{
		public ApplicationInfoException() : base() { }

		public ApplicationInfoException(string message)
			: base(message) { }

		public ApplicationInfoException(string message, string notificationTitle)
			: base(message)
		{
			NotificationTitle = notificationTitle;
		}

		/// <summary>
		/// Stays null when the parameterless or one-argument constructor is used.
		/// </summary>
		public string NotificationTitle { get; private set; }
	}

	public class ApplicationWarningException : ApplicationException
	{
		public ApplicationWarningException() : base() { }

		public ApplicationWarningException(string message)
			: base(message) { }

		public ApplicationWarningException(string message, string notificationTitle)
			: base(message)
		{
			NotificationTitle = notificationTitle;
		}

		public string NotificationTitle { get; private set; }
	}


	/// <summary>
	/// Adds no state of its own, and the info variant below is built the same way, so only the
	/// caught type tells them apart from the base.
	/// </summary>
	public class NewBookingWarningException : NewBookingException
	{
		public NewBookingWarningException(ResourceBookingRecordDTO booking, string message)
			: base(booking, message)
		{
		}

		public NewBookingWarningException(ResourceBookingRecordDTO booking, string message, string notificationTitle)
			: base(booking, message, notificationTitle)
		{
		}
	}

	public class NewBookingInfoException : NewBookingException
	{
		public NewBookingInfoException(ResourceBookingRecordDTO booking, string message)
			: base(booking, message)
		{
		}

		public NewBookingInfoException(ResourceBookingRecordDTO booking, string message, string notificationTitle)
			: base(booking, message, notificationTitle)
		{
		}
	}

	public class NewBookingException : Exception
	{
		public NewBookingException(ResourceBookingRecordDTO booking, string message) 
			: base(message) 
		{
			Booking = booking;
			// Unlike the application exceptions above, the two-argument form sets a fixed default
			// title instead of leaving it null.
			NotificationTitle = "New Booking";
		}
		
		public NewBookingException(ResourceBookingRecordDTO booking, string message, string notificationTitle)
			: base(message)
		{
			Booking = booking;
			NotificationTitle = notificationTitle;
		}

		public string NotificationTitle { get; private set; }
		public ResourceBookingRecordDTO Booking { get; private set; }
	}

	public class PostponingException : Exception
	{
		/// <summary>
		/// MinutesToPostpone is stored as given, with no range check, and the message falls back to
		/// a fixed text.
		/// </summary>
		public PostponingException(int minutesToPostpone)
			: base("Postponing period has come to an end.")
		{
			MinutesToPostpone = minutesToPostpone;
		}

		public PostponingException(string message, int minutesToPostpone)
			: base(message)
		{
			MinutesToPostpone = minutesToPostpone;
		}

		public int MinutesToPostpone { get; private set; }
	}


	public class AppSettingsException : Exception
	{
		public AppSettingsException(string message) : base(message) { }
	}

	public class AuthenticateException : Exception
	{
		private ResourceBookingRecordDTO _booking;
		/// <summary>
		/// Each constructor sets only one of these fields, so one built from a booking keeps
		/// Guid.Empty, and one built from a Guid keeps a null Booking.
		/// </summary>
		private Guid _resourceGuid = Guid.Empty;

		public AuthenticateException(ResourceBookingRecordDTO booking)
		{
			_booking = booking;
		}

        public AuthenticateException(Guid resourceGuid)
        {
            _resourceGuid = resourceGuid;
        }

        public ResourceBookingRecordDTO Booking { get { return _booking; } }

		public Guid ResourceGuid { get { return _resourceGuid; } }
	}

	public class LdapQueryException : Exception
	{
		public LdapQueryException(string message) : base(message) { }
	}

	public class LogOffException : Exception
	{
		public bool ForceLogOff { get; private set; }

		/// <summary>
		/// Every overload defaults forceLogOff to false, so a forced log-off must be requested
		/// explicitly.
		/// </summary>
		public LogOffException(bool forceLogOff = false) 
		{
			ForceLogOff = forceLogOff;
		}

		public LogOffException(string message, bool forceLogOff = false) : base(message) 
		{
			ForceLogOff = forceLogOff;
		}

		public LogOffException(string message, Exception innerException, bool forceLogOff = false) : base(message, innerException) 		
		{
			ForceLogOff = forceLogOff;
		}
	}
}
