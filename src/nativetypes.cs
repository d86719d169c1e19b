using System;

// The native types that Module's declarations use, in their plainest form; opaque ones are empty.
internal struct HWND__
{
}
internal struct _ITEMIDLIST
{
}
internal struct tagVARIANT
{
}
internal struct _variant_t
{
}
internal unsafe struct _bstr_t
{
	internal struct Data_t
	{
	}
	public Data_t* m_Data;
}
/// <summary>
/// COM interfaces: only the vtable pointer that calls go through.
/// </summary>
internal unsafe struct IShellFolder
{
	public void** lpVtbl;
}
internal unsafe struct IMalloc
{
	public void** lpVtbl;
}
/// <summary>
/// BROWSEINFOA, pointer-sized where the header has a pointer or LPARAM.
/// </summary>
internal unsafe struct _browseinfoA
{
	public HWND__* hwndOwner;
	public _ITEMIDLIST* pidlRoot;
	public sbyte* pszDisplayName;
	public sbyte* lpszTitle;
	public uint ulFlags;
	public IntPtr lpfn;
	public IntPtr lParam;
	public int iImage;
}
