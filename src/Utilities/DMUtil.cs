/*
 * Helpers for dialogs, the per-user registry key, downloads, transactions and element storage. Get
 * and Put store objects on elements as a JSON string in one extensible-storage field under a fixed
 * schema id. GetSchema creates that schema the first time it is needed.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZallaNix.Utilities;

public static class DMUtil
{
	const string sRegKey = @"Software\DorleRa\AeroBIM";
	static readonly Guid schemaId = new("3E1F7A52-6C0B-4D9E-8B27-5A4C9D0E1F63");

	public static string InstallFilePath(string sFile) => Path.Combine(Path.GetDirectoryName(typeof(DMUtil).Assembly.Location), sFile.Replace('\\', '/'));
	public static void MessageBox(string sText) => TaskDialog.Show("AeroBIM", sText);
	public static void MessageBoxWarning(string sText) => TaskDialog.Show("AeroBIM Warning", sText);
	public static int atoi(string s) => int.TryParse(s, out int i) ? i : 0;
	/// <summary>
	/// CreateSubKey opens or creates the key, so a missing key does not fail. Absent values read as
	/// 0 here and as "" from RegGetStr.
	/// </summary>
	public static long RegGetLong(string sName) => Convert.ToInt64(Registry.CurrentUser.CreateSubKey(sRegKey).GetValue(sName, 0L));
	public static string RegGetStr(string sName) => $"{Registry.CurrentUser.CreateSubKey(sRegKey).GetValue(sName)}";
	public static void RegPut(string sName, object value) => Registry.CurrentUser.CreateSubKey(sRegKey).SetValue(sName, value);
	public static void Browse(string sUrl) => Process.Start("xdg-open", $"\"{sUrl}\"");

	public static string DownloadFile(string sUrl, string sPath)
	{
		// An empty path means a new temp file. A WebException gives "" instead of a path.
		try { new WebClient().DownloadFile(sUrl, sPath = sPath == "" ? Path.GetTempFileName() : sPath); return sPath; } catch (WebException) { return ""; }
	}

	public static bool Edit(object o, string sTitle)
	{
		var form = new Form { Text = "AeroBIM - " + sTitle, Height = 500 };
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
		form.Controls.AddRange(new Control[] { new PropertyGrid { SelectedObject = o, Dock = DockStyle.Fill }, ok, cancel });
		(form.AcceptButton, form.CancelButton) = (ok, cancel);
		// The grid edits o in place, so callers see the changes even after Cancel. Only the return
		// value says whether to keep them.
		return form.ShowDialog() == DialogResult.OK;
	}

	public static Result Transact(Document doc, string sName, Action action)
	{
		using var t = new Transaction(doc, sName);
		t.Start();
		// If action throws, Commit is skipped, disposing the transaction rolls it back, and the
		// exception reaches the caller.
		action();
		t.Commit();
		return Result.Succeeded;
	}

	public static T Get<T>(Element e)
	{
		var entity = e.GetEntity(GetSchema());
		// An element with no stored entity gives default(T), which is null for the classes used
		// here.
		return entity.IsValid() ? JsonConvert.DeserializeObject<T>(entity.Get<string>("Json")) : default;
	}

	public static void Put(Element e, object o)
	{
		var entity = new Entity(GetSchema());
		entity.Set("Json", JsonConvert.SerializeObject(o));
		// SetEntity replaces any earlier object under this schema, so each element holds a single
		// object.
		e.SetEntity(entity);
	}

	static Schema GetSchema()
	{
		if (Schema.Lookup(schemaId) is Schema schema) return schema;
		var builder = new SchemaBuilder(schemaId);
		builder.SetSchemaName("AeroBIM");
		builder.AddSimpleField("Json", typeof(string));
		return builder.Finish();
	}
}
