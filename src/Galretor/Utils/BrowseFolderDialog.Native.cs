using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Galretor.Utils
{
	public partial class BrowseFolderDialog
	{
		private const int MAX_PATH = 260;
		private const uint BFFM_SETSTATUSTEXTA = 0x0400 + 100;
		private const uint BFFM_SETSELECTIONA = 0x0400 + 102;

		private unsafe delegate int BrowseCallbackProcHandler(HWND__ *hWnd, uint uMsg, IntPtr lParam, IntPtr lpData);

		/// <summary>
		/// Shows the shell's folder-browse dialog; owner may be null. On OK FolderName holds the
		/// chosen path, on Cancel it is left as it was.
		/// </summary>
		public unsafe DialogResult ShowDialog(IWin32Window owner)
		{
			IMalloc *pMalloc;
			Module.CheckError(Module.SHGetMalloc(&pMalloc));
			_ITEMIDLIST *pidlRoot = null;
			_ITEMIDLIST *pidl = null;
			// The delegate is kept alive until the end of the call, so that the shell can call back.
			BrowseCallbackProcHandler callback = new BrowseCallbackProcHandler(Module.BrowseCallbackProc);
			GCHandle handle = GCHandle.Alloc(this);
			IntPtr title = Marshal.StringToHGlobalAnsi(m_strDescription);
			IntPtr displayName = Marshal.AllocHGlobal(MAX_PATH);
			try
			{
				if(m_strRoot != null)
				{
					IShellFolder *pDesktop;
					Module.CheckError(Module.SHGetDesktopFolder(&pDesktop));
					try
					{
						fixed(char *pszRoot = m_strRoot)
						{
							// IShellFolder::ParseDisplayName
							Module.CheckError(((delegate* unmanaged[Stdcall]<IShellFolder*, HWND__*, void*, char*, uint*, _ITEMIDLIST**, uint*, int>)pDesktop->lpVtbl[3])(pDesktop, null, null, pszRoot, null, &pidlRoot, null));
						}
					}
					finally
					{
						// IShellFolder::Release
						((delegate* unmanaged[Stdcall]<IShellFolder*, uint>)pDesktop->lpVtbl[2])(pDesktop);
					}
				}

				_browseinfoA bi = new _browseinfoA();
				bi.hwndOwner = owner != null ? (HWND__ *)owner.Handle : null;
				bi.pidlRoot = pidlRoot;
				bi.pszDisplayName = (sbyte *)displayName;
				bi.lpszTitle = (sbyte *)title;
				bi.ulFlags = (uint)m_Flags;
				bi.lpfn = Marshal.GetFunctionPointerForDelegate(callback);
				bi.lParam = GCHandle.ToIntPtr(handle);
				pidl = Module.SHBrowseForFolderA(&bi);
				if(pidl == null) return DialogResult.Cancel;

				sbyte *path = stackalloc sbyte[MAX_PATH];
				Module.SHGetPathFromIDListA(pidl, path);
				m_strFolderName = Marshal.PtrToStringAnsi((IntPtr)path);
				return DialogResult.OK;
			}
			finally
			{
				// IMalloc::Free, then IMalloc::Release
				((delegate* unmanaged[Stdcall]<IMalloc*, void*, void>)pMalloc->lpVtbl[5])(pMalloc, pidl);
				((delegate* unmanaged[Stdcall]<IMalloc*, void*, void>)pMalloc->lpVtbl[5])(pMalloc, pidlRoot);
				((delegate* unmanaged[Stdcall]<IMalloc*, uint>)pMalloc->lpVtbl[2])(pMalloc);
				Marshal.FreeHGlobal(title);
				Marshal.FreeHGlobal(displayName);
				handle.Free();
				GC.KeepAlive(callback);
			}
		}

		/// <summary>
		/// Opens the dialog on InitialFolderName, when it is set.
		/// </summary>
		private unsafe void OnInitialize(HWND__ *hWnd)
		{
			if(m_strInitialFolderName != null)
			{
				IntPtr path = Marshal.StringToHGlobalAnsi(m_strInitialFolderName);
				Module.SendMessageA(hWnd, BFFM_SETSELECTIONA, 1, path);
				Marshal.FreeHGlobal(path);
			}
		}

		/// <summary>
		/// Shows the new selection's path in the status line, when Flags has StatusText.
		/// </summary>
		private unsafe void OnSelChanged(HWND__ *hWnd, IntPtr lParam)
		{
			if((m_Flags & BrowseDialogFlags.StatusText) != 0)
			{
				sbyte *path = stackalloc sbyte[MAX_PATH];
				if(Module.SHGetPathFromIDListA((_ITEMIDLIST *)lParam, path) != 0)
					Module.SendMessageA(hWnd, BFFM_SETSTATUSTEXTA, 0, (IntPtr)path);
			}
		}
	}
}
