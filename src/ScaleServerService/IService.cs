/*
 * Declares the RemObjects SDK contract for the scale service in two forms: a synchronous
 * interface, and an asynchronous one that offers each call as a Begin/End pair plus a
 * Task-returning method. Each single-scale call identifies the scale by its Guid, and ZeroScale
 * and Reboot also take a password and return a bool. GetScales returns an array of ScaleData, and
 * Refresh returns nothing.
 */
using System;
using RemObjects.SDK;

namespace ScaleServerService
{
public interface IScaleService : IROService
{
    ScaleData[] GetScales();

    ScaleData GetScale ( System.Guid Scale );

    bool ZeroScale ( System.Guid Scale, string Password );

    bool Reboot ( System.Guid Scale, string Password );

    void Refresh();
}

/// <summary>
/// Each End method must be given the IAsyncResult returned by the matching Begin call.
/// </summary>
public interface IScaleService_Async : IROService_Async, IROService
{
   IAsyncResult BeginGetScales(AsyncCallback ___callback, object ___userData);
   ScaleData[] EndGetScales(IAsyncResult ___asyncResult);
   System.Threading.Tasks.Task<ScaleData[]> GetScalesAsync();
   IAsyncResult BeginGetScale(System.Guid Scale, AsyncCallback ___callback, object ___userData);
   ScaleData EndGetScale(IAsyncResult ___asyncResult);
   System.Threading.Tasks.Task<ScaleData> GetScaleAsync(System.Guid Scale);
   IAsyncResult BeginZeroScale(System.Guid Scale, string Password, AsyncCallback ___callback, object ___userData);
   bool EndZeroScale(IAsyncResult ___asyncResult);
   System.Threading.Tasks.Task<bool> ZeroScaleAsync(System.Guid Scale, string Password);
   IAsyncResult BeginReboot(System.Guid Scale, string Password, AsyncCallback ___callback, object ___userData);
   bool EndReboot(IAsyncResult ___asyncResult);
   System.Threading.Tasks.Task<bool> RebootAsync(System.Guid Scale, string Password);
   IAsyncResult BeginRefresh(AsyncCallback ___callback, object ___userData);
   void EndRefresh(IAsyncResult ___asyncResult);
   System.Threading.Tasks.Task RefreshAsync();
}
}
