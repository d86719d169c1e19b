/*
 * Wraps the shell's folder-browse dialog. BrowseDialogFlags holds the shell's option bits, and the
 * properties store the description, root, initial folder and flags. BrowseCallback receives the
 * shell's notifications: initialization and selection changes go to OnInitialize and OnSelChanged.
 * A failed validation of typed text raises ValidateFailed, whose handlers can veto closing. The
 * name picked by the user is exposed through the read-only FolderName.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galretor.Utils
{
	/// <summary>
	/// Values are single bits that combine with bitwise OR, as UseNewUI does; no [Flags] attribute
	/// is applied, so ToString shows numbers for combinations.
	/// </summary>
	public enum BrowseDialogFlags: int
	{
		StatusText = 0x0004,
		DontGoBelowDomain = 0x0002,
		ReturnOnlyFSDirs = 0x0001,
		BrowseIncludeURLs = 0x0080,
		EditBox = 0x00000010,	
		NewDialogStyle = 0x00000040,
		/// <summary>
		/// Sets both the edit box bit and the new dialog style bit.
		/// </summary>
		UseNewUI = NewDialogStyle | EditBox,
		Validate = 0x00000020,
		NoNewFolderButton = 0x00000200,
		Shareable = 0x00008000,
		ReturnFSAncestors = 0x00000008,
		UAHint = 0x00000100,
		BrowseForComputer = 0x1000,
		BrowseForPrinter = 0x2000,
		BrowseIncludeFiles = 0x4000,
	}

	/// <summary>
	/// Handlers get the rejected text in args.InvalidName and may set args.Cancel.
	/// </summary>
	public delegate void ValidateFailedEventHandler(object sender, Galretor.Utils.ValidateFailedEventArgs args);

	public partial class BrowseFolderDialog
	{
		private const uint BFFM_INITIALIZED = 1;
		private const uint BFFM_SELCHANGED = 2;
		private const uint BFFM_VALIDATEFAILEDA = 3;

		/// <summary>
		/// Only read here; callers cannot assign it.
		/// </summary>
		private string m_strFolderName;

		private string m_strInitialFolderName;
		private string m_strDescription;
		private string m_strRoot;
		private BrowseDialogFlags m_Flags;

		public event Galretor.Utils.ValidateFailedEventHandler ValidateFailed;

		/// <summary>
		/// lParam is the message's own: for a selection change it is the item, for a failed
		/// validation an ANSI string pointer.
		/// </summary>
		internal unsafe int BrowseCallback(HWND__ *hWnd, uint uMsg, IntPtr lParam)
		{
			switch(uMsg)
			{
				case BFFM_INITIALIZED: OnInitialize(hWnd);  break;
				case BFFM_SELCHANGED: OnSelChanged(hWnd, lParam); break;
				case BFFM_VALIDATEFAILEDA:
				{
					// With no subscriber, or when no handler cancels, 0 is returned, and the shell
					// then dismisses the dialog.
					if(ValidateFailed != null)
					{
						ValidateFailedEventArgs e = new ValidateFailedEventArgs(Marshal.PtrToStringAnsi(lParam));
						ValidateFailed(this, e);
						// A nonzero return tells the shell to keep the dialog open so the user can
						// correct the typed name.
						if(e.Cancel) return 1;
					}
				} break;
			}
			return 0;
		}

		public string FolderName
		{
			get {return m_strFolderName;}
		}

		public string InitialFolderName
		{
			get {return m_strInitialFolderName;}
			set {m_strInitialFolderName = value;}
		}

		public string Description
		{
			get {return m_strDescription;}
			set {m_strDescription = value;}
		}

		public string Root
		{
			get {return m_strRoot;}
			set {m_strRoot = value;}
		}

		public BrowseDialogFlags Flags
		{
			get {return m_Flags;}
			set {m_Flags = value;}
		}
	}
}
