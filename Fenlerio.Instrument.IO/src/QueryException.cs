using System;


namespace Fenlerio.Instrument.IO
{
	/// <summary>
	/// Exception that occurs when communicating with the Data Query Base library.
	/// </summary>
	public class QueryException : Exception
	{
		/// <summary>
		/// The last I/O error.
		/// </summary>
		public IoResultEnum LastIoError;

		/// <summary>
		/// The last parser error.
		/// </summary>
		public Instrument.ParseErrorEnum LastParseError;

		/// <summary>
		/// The last end code.
		/// </summary>
		public Instrument.EndCodeEnum LastEndCode;

		/// <summary>
		/// The quantity that was being quieried when the error occured.
		/// </summary>
		public string Quantity;

		/// <summary>
		/// Creates a new QueryException object.
		/// </summary>
		public QueryException(String qty, IoResultEnum io, Instrument.ParseErrorEnum pe, Instrument.EndCodeEnum ec)
		{
			Quantity = qty;
			LastIoError = io;
			LastParseError = pe;
			LastEndCode = ec;
		}
	}
}
