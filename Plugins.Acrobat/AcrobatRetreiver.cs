using System;
using System.Runtime.InteropServices;

using Finkit.ManicTime.Shared.Logging;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat
{
  [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DocumentNameByApplication)]
  public class AcrobatRetreiver : DocumentRetreiverBase
  {
    protected override bool CheckForProcess(ApplicationInfo application) 
    {
      // Only processes named AcroRd32 are handled, compared case-insensitively.
      return String.Equals(application.ProcessName, "AcroRd32", StringComparison.OrdinalIgnoreCase);
    }

    string _cachedWindowTitle;
    DocumentInfo _cachedDocumentInfo;

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) 
    {
      // A matching title reuses the last result, including null, so a failed lookup is not retried
      // until the window title changes.
      if (_cachedWindowTitle == application.WindowTitle)
      {
        return _cachedDocumentInfo;
      }

      _cachedDocumentInfo = GetActiveDocumentInfo();
      // The title is stored only after the lookup, so an exception-free null result is cached too.
      _cachedWindowTitle = application.WindowTitle;
      return _cachedDocumentInfo;

    }

    DocumentInfo GetActiveDocumentInfo()
    {
      object fileName = null;
      object app = null;
      object doc = null;
      object avDoc = null;

      try 
      {
        // Late binding by ProgID avoids referencing an interop assembly; a missing registration
        // throws and is logged below.
        app = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App"));
        avDoc = InvokeMethod(app, "GetActiveDoc", System.Reflection.BindingFlags.InvokeMethod);

        if (avDoc == null)
        {
          ApplicationLog.WriteInfo("AVDoc0 is null.");
          return null;
        }

        doc = InvokeMethod(avDoc, "GetPDDoc", System.Reflection.BindingFlags.InvokeMethod);
        fileName = InvokeMethod(doc, "GetFileName", System.Reflection.BindingFlags.InvokeMethod);
        object filePathValue = InvokeMethod(fileName, "FilePathMember", System.Reflection.BindingFlags.GetProperty);
        if (filePathValue != null)
        {
          string filePath = filePathValue.ToString();
          string Protocol = "file://";
          if(filePath.StartsWith(Protocol))
          {
            filePath = filePath.Substring(Protocol.Length, 1) + ":" + filePath.Substring(Protocol.Length + 1);
            filePath = filePath.Replace('/', '\\');
            return new DocumentInfo()
            {
              DocumentGroupName = System.IO.Path.GetFileName(filePath),
              DocumentName = filePath,
              DocumentType = "PDF"
            };
          }
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
      }
      finally
      {
        // COM objects are released in reverse order of acquisition, each only if it was obtained
        // before any failure.
        if (fileName != null)
          Marshal.ReleaseComObject(fileName);
        if (doc != null)
          Marshal.ReleaseComObject(doc);
        if (avDoc != null)
          Marshal.ReleaseComObject(avDoc);
        if (app != null)
          Marshal.ReleaseComObject(app);

      }
      return null;
    }


    /// <summary>
    /// A null target throws here, which the caller's catch logs.
    /// </summary>
    static object InvokeMethod(object data, string name, System.Reflection.BindingFlags style, params object[] args)
    {
      Type docType = data.GetType();
      return docType.InvokeMember(name, style, null, data, args);
    }
  }
}
