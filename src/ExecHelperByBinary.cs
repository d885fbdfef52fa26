/*
 * Opens a form from a DLL in the folder stored under RootPath and shows it modally. The DLL is
 * read into memory and loaded from the bytes, so the file on disk is not held open and can be
 * replaced by the updater. The type must be named "assemblyName.exeFormName" and be built with a
 * resource value and the shared passData dictionary; the dialog result is returned to the caller.
 */
using System;
using System.Reflection;
using System.Windows.Forms;


namespace torvaBex
{
    using System.IO;
    using System.Threading;

    /// <summary>
    /// WindowsForm 실행시키는 메서드 모음
    /// </summary>
    [Serializable]
    public class ExecHelperByBinary
    {
        /// <summary>
        /// WindowsForm 실행시키는 메서드(Modal)
        /// </summary>
        /// <param name="assemblyName">GF.SCM.Login</param>
        /// <param name="exeFormName">LoginForm</param>
        /// <param name="passData">전달인자</param>
        /// <returns>DialogResult</returns>
        public static DialogResult ShowDialog(string assemblyName, string exeFormName, ref System.Collections.Generic.Dictionary<string, object> passData)
        {
            // Starts as OK, which is returned when the form is never shown or the thread is
            // aborted.
            DialogResult dr = DialogResult.OK;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                string exeFilePath = Path.Combine(passData[PassKey.RootPath].ToString(), assemblyName) + ".dll";
                if (!File.Exists(exeFilePath))
                {
                    throw new FileNotFoundException(string.Format("해당 파일이 존재하지 않습니다. → {0}", exeFilePath));
                }
                Assembly asb = Assembly.Load(File.ReadAllBytes(exeFilePath));
                if (asb == null)
                {
                    throw new Exception(string.Format("어셈블리 로드 실패 → {0}", exeFilePath));
                }

                Type type = asb.GetType(assemblyName + "." + exeFormName);
                // Only the direct base type is checked by name, so a form deriving from another
                // custom form is rejected.
                if (type == null || type.BaseType.Name != "Form")
                {
                    throw new Exception(string.Format("{0} : Form 만 로드 가능", exeFormName));
                }
                Form frm = Activator.CreateInstance(type, new object[] { Properties.Resources.melteTo, passData }) as Form;

                Cursor.Current = Cursors.Default;

                // A form created with Opacity 0 is disposed without being shown, and the caller
                // receives OK.
                if (frm.Opacity != 0)
                {
                    dr = frm.ShowDialog();
                    
                    if (!frm.IsDisposed)
                        frm.Dispose();
                    frm = null;
                }
                else
                    frm.Dispose();
                return dr;
            }
            catch (ThreadAbortException) { return dr; }
            catch (ObjectDisposedException) { return dr; }
            catch (Exception ex)
            {
                // Constructor errors from Activator arrive wrapped, so the inner exception is
                // rethrown; abort and disposal causes still return dr.
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is ThreadAbortException || ex.InnerException is ObjectDisposedException)
                        return dr;

                    throw ex.InnerException;
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
