/*
 * Holds one enhancer diagnostic: its text, severity, optional error code, class, method, field and
 * index context, and an optional source position. ToString formats it like a compiler message, and
 * DetailedErrorMessage adds the context in brackets. The readonly parts are set only by the
 * constructors, while file and position are set through properties.
 */
using System;
using System.Text;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
	[Serializable()] 
	public class EnhancerError
	{
		/// <summary>
		/// The numeric values matter: a constructor that takes no type leaves the field at its
		/// default of 0, so such entries count as errors.
		/// </summary>
		public enum MessageType
		{
			TypeError	= 0,
			TypeWarning	= 1,
			TypeInfo	= 2
		};

		private string		fileName;
		/// <summary>
		/// -1 marks an unknown position; ToString prints a position only when both line and column
		/// are set.
		/// </summary>
		private int			line = -1;
		private int			column = -1;
		private readonly string errTxt;
		private string exceptionString;
		private readonly int errCode;
		private readonly string	className;
		private readonly string	methodName;
		private readonly string	fieldName;
		private readonly string	indexName;
		private string project;
		private string		help;
		private readonly EnhancerError.MessageType msgType;
 
		/// <summary>
		/// Chains to the three-argument constructor and then the two-argument one, so file, text
		/// and type are set before the context fields.
		/// </summary>
		public EnhancerError(string fileName, string errTxt, int errCode, string inClass, string inMethod, string inField, 
			string inIndex, EnhancerError.MessageType type) : this(fileName, errTxt, type)
		{
			this.errCode = errCode;
			this.className = inClass;
			this.methodName = inMethod;
			this.fieldName = inField;
			this.indexName = inIndex;
		}
		
		public EnhancerError(string errTxt)
		{
			this.errTxt = errTxt;
		}

		public EnhancerError(string fileName, string errTxt)
		{
			this.fileName = fileName;
			this.errTxt = errTxt;
		}

		public EnhancerError(string fileName, string errTxt, EnhancerError.MessageType type)
			: this(fileName, errTxt)
		{
			this.msgType = type;
		}

		public string FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				this.fileName = value;
			}
		}

		public int Line
		{
			get
			{
				return line;
			}
			set
			{
				this.line = value;
			}
		}

		public int Column
		{
			get
			{
				return column;
			}
			set
			{
				this.column = value;
			}
		}

		public string HelpKeyword 
		{ 
			get { return help; } 
			set { help = value; } 
		}

		public string ExceptionString 
		{ 
			get { return exceptionString; } 
			set { exceptionString = value; } 
		}

		public string Project 
		{ 
			get { return project; } 
			set { project = value; } 
		}

		public string ClassName
		{
			get
			{
				return className;
			}
		}

		public string MethodName
		{
			get
			{
				return methodName;
			}
		}

		public string FieldName
		{
			get
			{
				return fieldName;
			}
		}

		public string IndexName
		{
			get
			{
				return indexName;
			}
		}

		public string ErrorText
		{
			get
			{
				return errTxt;
			}
		}

		public int ErrorNumber
		{
			get
			{
				return errCode;
			}
		}

        public bool IsWarning
        {
            get
            {
                return this.msgType == EnhancerError.MessageType.TypeWarning;
            }
        }

        public bool IsInfo
        {
            get
            {
                return this.msgType == EnhancerError.MessageType.TypeInfo;
            }
        }
          
        public bool IsError
        {
            get
            {
                return this.msgType == EnhancerError.MessageType.TypeError;
            }
        }

		/// <summary>
		/// Each non-null context part is appended as a bracketed name=value pair, and an exception
		/// string follows on its own lines; e.g. text Bad mapping with class Person gives Bad
		/// mapping [class=Person].
		/// </summary>
		public string DetailedErrorMessage
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				if(errTxt != null)
				{
					sb.Append(errTxt);
				}
				if(className != null)
				{
					sb.Append(" [").Append("class=").Append(className).Append(']');
				}
				if(methodName != null)
				{
					sb.Append(" [").Append("method=").Append(methodName).Append(']');
				}
				if(fieldName != null)
				{
					sb.Append(" [").Append("field=").Append(fieldName).Append(']');
				}
				if(indexName != null)
				{
					sb.Append(" [").Append("index=").Append(indexName).Append(']');
				}
				if(exceptionString != null)
				{
					sb.Append("\nExceptionString:\n").Append(exceptionString);
				}
				return sb.ToString();
			}
		}
        
		public override string ToString()
		{
			string prefix = "";
			switch (msgType)
			{
				case MessageType.TypeError:
					prefix = "Error: ";
					break;
				case MessageType.TypeWarning:
					prefix = "Warning: ";
					break;
				case MessageType.TypeInfo:
					break;
			}

			string position;
			if (line != -1 && column != -1)
			{
				position = "(" + line + "," + column + ")";
			}
			else
			{
				position = "";
			}

			return fileName + position + (!string.IsNullOrEmpty(fileName) ? ": " : "") + prefix + DetailedErrorMessage;
		}
	}
}
