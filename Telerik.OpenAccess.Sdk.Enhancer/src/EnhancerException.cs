/*
 * Exception carrying an optional EnhancerError; the error object is written to and read from
 * serialization data under the key error, so it travels with the exception.
 */
using System;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
	[Serializable()] 
	public class EnhancerException : Exception
	{
			
		public EnhancerException(EnhancerError err) : base(err.ErrorText)
		{
			this.error = err;
		}

		public EnhancerException( string errTxt, Exception e )
			: base( errTxt, e )
		{
		}
				
		public EnhancerException(string errTxt) : base(errTxt)
		{
		}

		/// <summary>
		/// Needed so the exception, with its error object, can be deserialized when it crosses an
		/// application domain.
		/// </summary>
		protected EnhancerException(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext context) : base (serializationInfo, context)
		{
			this.error = (EnhancerError)serializationInfo.GetValue("error", typeof(EnhancerError));
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("error", this.error);
		}
		
		/// <summary>
		/// Null when the exception was created from a message alone.
		/// </summary>
		private readonly EnhancerError error;

		public EnhancerError Error
		{
			get
			{
				return this.error;
			}
		}
	}
}
