using System;
using System.Windows.Forms;
using Galretor.Utils;

// The shortest host for the dialog: Root and InitialFolderName from the arguments, when given.
class Program
{
	static void Main(string[] args)
	{
		BrowseFolderDialog dialog = new BrowseFolderDialog();
		dialog.Description = "Choose a folder";
		dialog.Flags = BrowseDialogFlags.ReturnOnlyFSDirs | BrowseDialogFlags.StatusText | BrowseDialogFlags.EditBox | BrowseDialogFlags.Validate;
		if(args.Length > 0) dialog.Root = args[0];
		if(args.Length > 1) dialog.InitialFolderName = args[1];
		dialog.ValidateFailed += delegate(object sender, ValidateFailedEventArgs e)
		{
			Console.WriteLine("Not a folder: " + e.InvalidName);
			// Keeps the dialog open, so that the user can type again.
			e.Cancel = true;
		};
		if(dialog.ShowDialog(null) == DialogResult.OK)
			Console.WriteLine("Selected: " + dialog.FolderName);
		else
			Console.WriteLine("Cancelled");
	}
}
