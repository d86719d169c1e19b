/*
 * Carries the rejected typed name to ValidateFailed handlers; the inherited Cancel flag decides
 * whether the dialog stays open.
 */
using System.ComponentModel;

namespace Galretor.Utils
{
	public class ValidateFailedEventArgs : CancelEventArgs
	{
		private string m_strInvalidName;

		public ValidateFailedEventArgs(string strInvalidName)
		{
			m_strInvalidName = strInvalidName;
		}

		public string InvalidName
		{
			get {return m_strInvalidName;}
		}
	}
}
