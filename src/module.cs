/*
 * Native helpers behind a reference-counted BSTR wrapper, a VARIANT copy and the folder-browse
 * callback. The first word of a _bstr_t is a pointer to a Data_t block, or 0 when empty. That
 * block holds a wide BSTR at offset 0, a lazily built narrow string at offset 4 and a reference
 * count at offset 8 that starts at 1. Copies share the block and raise the count, and ReleaseData
 * frees both strings and the block when the count reaches zero. Failing HRESULTs become managed
 * exceptions through CheckError and _com_issue_error.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal class Module
{
    /// <summary>
    /// Turns an HRESULT into the matching managed exception; the helpers below call it only after
    /// finding a negative value.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static void _com_issue_error(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
    }
    [DllImport("OLEAUT32.DLL", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe ushort* SysAllocString(ushort* psz);
    [DllImport("KERNEL32.DLL", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int InterlockedIncrement(int* addend);
    /// <summary>
    /// Implemented as native code rather than through DllImport; GetString uses it to build the
    /// cached narrow copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe sbyte* ConvertBstrToString(ushort* bstr);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe void* @new(uint size);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe void delete(void* p);
    [DllImport("OLEAUT32.DLL", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe void SysFreeString([In] ushort* bstr);
    [DllImport("OLEAUT32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int VariantCopy(tagVARIANT* pvarDest, tagVARIANT* pvarSrc);
    [DllImport("OLEAUT32.DLL", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe void VariantInit(tagVARIANT* pvar);
    [DllImport("USER32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int SendMessageA(HWND__* hWnd, uint uMsg, uint wParam, IntPtr lParam);
    [DllImport("SHELL32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int SHGetPathFromIDListA(_ITEMIDLIST* pidl, sbyte* pszPath);
    [DllImport("KERNEL32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe void* LocalFree(void* hMem);
    [DllImport("KERNEL32.DLL", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int InterlockedDecrement(int* addend);
    [DllImport("SHELL32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe _ITEMIDLIST* SHBrowseForFolderA(_browseinfoA* lpbi);
    [DllImport("SHELL32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int SHGetDesktopFolder(IShellFolder** ppDesktop);
    [DllImport("SHELL32.dll", SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    public extern static unsafe int SHGetMalloc(IMalloc** ppMalloc);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public extern static unsafe int InvokeNative(void* param0, uint param1, void* param2);

    /// <summary>
    /// Only negative values count as failure: 0 and 1 both return quietly, while -1 throws.
    /// </summary>
    public static void CheckError(int hr)
    {
        if ((hr < 0))
        {
            _com_issue_error(hr);
        }
    }
    /// <summary>
    /// Shares rather than duplicates. Target receives source's block pointer and the count rises,
    /// so a count of 1 becomes 2 and one later release leaves the string alive. Whatever target
    /// held before is overwritten without a release.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t* CopyBstr(_bstr_t* target, _bstr_t* source)
    {
        int data;
        data = *(((int*)source));
        *(((int*)target)) = data;
        if ((data != 0))
        {
            InterlockedIncrement(((int*)(data + 8)));
        }

        return target;
    }
    /// <summary>
    /// Drops this wrapper's reference and zeroes its pointer, so a second call finds 0 and does
    /// nothing; DestroyBstr has the same body.
    /// </summary>
    public static unsafe void FreeBstr(_bstr_t* bstr)
    {
        uint data;
        data = ((uint)(*(((int*)bstr))));
        if ((data != 0))
        {
            ReleaseData(((_bstr_t.Data_t*)(data)));
            *(((int*)bstr)) = 0;
        }

    }
    /// <summary>
    /// Empty wrappers are left alone; otherwise the shared block gains one reference.
    /// </summary>
    public static unsafe void AddRefBstr(_bstr_t* bstr)
    {
        uint data;
        data = ((uint)(*(((int*)bstr))));
        if ((data != 0))
        {
            InterlockedIncrement(((int*)(data + 8)));
        }

    }
    public static unsafe void DestroyBstr(_bstr_t* bstr)
    {
        uint data;
        data = ((uint)(*(((int*)bstr))));
        if ((data != 0))
        {
            ReleaseData(((_bstr_t.Data_t*)(data)));
            *(((int*)bstr)) = 0;
        }

    }
    /// <summary>
    /// Builds a block with no narrow copy and a count of 1. A null BSTR is treated as an error only
    /// when text was non-null, because SysAllocString returns null for null input and an empty
    /// wrapper is valid.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _bstr_t.Data_t* InitData(_bstr_t.Data_t* data, ushort* text)
    {
        *(((int*)(((byte*)data) + 4))) = 0;
        *(((int*)(((byte*)data) + 8))) = 1;
        int str;
        str = ((int)(SysAllocString(text)));
        *(((int*)data)) = str;
        if (((str == 0) & (text != null)))
        {
            _com_issue_error(-2147024882);
        }

        return data;
    }
    /// <summary>
    /// Returns the count read after the increment, which another thread may already have changed.
    /// </summary>
    public static unsafe uint AddRefData(_bstr_t.Data_t* data)
    {
        int* refCount;
        refCount = ((int*)(((byte*)data) + 8));
        InterlockedIncrement(refCount);
        return ((uint)(*refCount));
    }
    /// <summary>
    /// At zero it frees the BSTR, then the narrow buffer, then the block itself. Otherwise it
    /// returns the remaining count: 2 drops to 1 and 1 is returned.
    /// </summary>
    public static unsafe uint ReleaseData(_bstr_t.Data_t* data)
    {
        uint buffer; uint str;
        int* refCount;
        refCount = ((int*)(((byte*)data) + 8));
        if ((InterlockedDecrement(refCount) == 0))
        {
            if ((data != null))
            {
                str = ((uint)(*(((int*)data))));
                if ((str != 0))
                {
                    SysFreeString(((ushort*)(str)));
                }

                buffer = ((uint)(*(((int*)(((byte*)data) + 4)))));
                if ((buffer != 0))
                {
                    delete(((void*)(buffer)));
                }

                delete(data);
            }

            return 0;
        }

        return ((uint)(*refCount));
    }
    /// <summary>
    /// Frees the contents the way FreeData does; when bit 1 of flags is set it also frees the
    /// block. The pointer is returned either way, so after a full delete it must not be used.
    /// </summary>
    public static unsafe void* DeleteData(_bstr_t.Data_t* data, uint flags)
    {
        uint buffer;
        uint str;
        str = ((uint)(*(((int*)data))));
        if ((str != 0))
        {
            SysFreeString(((ushort*)(str)));
        }

        buffer = ((uint)(*(((int*)(((byte*)data) + 4)))));
        if ((buffer != 0))
        {
            delete(((void*)(buffer)));
        }

        if (((flags & 1) != 0))
        {
            delete(data);
        }

        return data;
    }
    /// <summary>
    /// The BSTR is stored at offset 0, so the block's own address is the address of that slot.
    /// </summary>
    public static unsafe ushort** GetWString(_bstr_t.Data_t* data)
    {
        return ((ushort**)(data));
    }
    /// <summary>
    /// Converts lazily: the first call stores the narrow copy at offset 4 and later calls return
    /// that same copy, so it does not follow later changes to the BSTR.
    /// </summary>
    public static unsafe sbyte* GetString(_bstr_t.Data_t* data)
    {
        if ((*(((int*)(((byte*)data) + 4))) == 0))
        {
            *(((int*)(((byte*)data) + 4))) = ((int)(ConvertBstrToString(((ushort*)(*(((int*)data)))))));
        }

        return ((sbyte*)(*(((int*)(((byte*)data) + 4)))));
    }
    /// <summary>
    /// Memory from here is meant to be given back through delete, as ReleaseData and DeleteData do.
    /// </summary>
    public static unsafe void* AllocateData(uint sz)
    {
        return @new(sz);
    }
    /// <summary>
    /// Frees both strings but not the block, and leaves the old pointers in their slots, so each
    /// block must go through this at most once.
    /// </summary>
    public static unsafe void FreeData(_bstr_t.Data_t* data)
    {
        uint buffer;
        uint str;
        str = ((uint)(*(((int*)data))));
        if ((str != 0))
        {
            SysFreeString(((ushort*)(str)));
        }

        buffer = ((uint)(*(((int*)(((byte*)data) + 4)))));
        if ((buffer != 0))
        {
            delete(((void*)(buffer)));
        }

    }
    public static unsafe void DestroyData(_bstr_t.Data_t* data)
    {
        uint buffer;
        uint str;
        str = ((uint)(*(((int*)data))));
        if ((str != 0))
        {
            SysFreeString(((ushort*)(str)));
        }

        buffer = ((uint)(*(((int*)(((byte*)data) + 4)))));
        if ((buffer != 0))
        {
            delete(((void*)(buffer)));
        }

    }
    /// <summary>
    /// VariantInit first puts target into an empty state, because VariantCopy clears its
    /// destination and would otherwise act on whatever bytes target held.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe _variant_t* CopyVariant(_variant_t* target, _variant_t* varSrc)
    {
        VariantInit(((tagVARIANT*)(target)));
        int hr;
        hr = VariantCopy(((tagVARIANT*)(target)), ((tagVARIANT*)(varSrc)));
        if ((hr < 0))
        {
            _com_issue_error(hr);
        }

        return target;
    }
    /// <summary>
    /// lpData must be a value from GCHandle.ToIntPtr for a BrowseFolderDialog, and that handle must
    /// stay allocated for as long as the shell can call back, or FromIntPtr fails.
    /// </summary>
    public static unsafe int BrowseCallbackProc(HWND__* hWnd, uint uMsg, IntPtr lParam, IntPtr lpData)
    {
        // The shell's lParam is passed on, so each message's own payload reaches BrowseCallback.
        return ((Galretor.Utils.BrowseFolderDialog)GCHandle.FromIntPtr(lpData).Target).BrowseCallback(hWnd, uMsg, lParam);
    }
}
