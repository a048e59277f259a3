/*
 * Wraps a device driver assembly that is loaded at run time by name and reached only through
 * reflection. Initialize must run first: it loads the assembly, finds the type
 * PDTDevice.PDTDevice, caches whatever methods, properties and events it exposes, creates an
 * instance and calls its Initialize. Every other member forwards to that instance through the
 * cached members, and does nothing or returns a default when a member was not found. The two
 * events wrap each caller handler in an adapter attached to the device event, and Handlers keeps
 * caller-to-adapter pairs so that removal detaches the same adapter.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

namespace PDTClient
{
  public class PDTDevice
  {
    #region "Private declarations"
    private String DeviceName;
    private String DllVersion;
    private Object pdtDevice;
    private MethodInfo mInitialize;
    private MethodInfo mTerminate;
    private MethodInfo mDecoder;
    private MethodInfo mWaitBarcodeScan;
    private MethodInfo mStopBarcodeScan;
    private MethodInfo mDoKeyPress;
    private MethodInfo mDoKeyDown;
    private MethodInfo mDoKeyUp;
    private EventInfo eBarcodeScan;
    private PropertyInfo pBarcodeArg;
    private PropertyInfo pAlphaMode;
    private EventInfo eAlphaPress;
    private PropertyInfo pAlphaModeArg;
    private PropertyInfo pWLANActive;
    /// <summary>
    /// Maps each subscribed caller delegate to the adapter attached to the device event; it is
    /// shared by both events, and the key check turns a second add of the same handler into a
    /// no-op.
    /// </summary>
    private Hashtable Handlers;
    #endregion

    #region "Constructor"
    public PDTDevice(String DeviceName)
    {
      this.DeviceName = DeviceName;
      Handlers = new Hashtable(3);
    }
    #endregion

    #region "Methods"
    /// <summary>
    /// An empty device name returns true without loading anything, so every cached member stays
    /// null: methods do nothing, AlphaMode is empty, WLANActive is true and events never attach.
    /// Any exception outside the inner try blocks, such as an assembly or type that cannot be
    /// found, makes the result false.
    /// </summary>
    public Boolean Initialize()
    {
      if (DeviceName == String.Empty)
        return true;
      Boolean Result = true;
      try
      {
        Assembly a = System.Reflection.Assembly.Load(DeviceName);
        DllVersion = a.GetName().Version.ToString();
        Type t = a.GetType("PDTDevice.PDTDevice");
        mInitialize = t.GetMethod("Initialize");
        mTerminate = t.GetMethod("Terminate");
        // A missing Initialize or Terminate marks failure but loading goes on; the short-circuit
        // && further down then keeps a null Initialize from being invoked.
        if (mInitialize == null || mTerminate == null)
          Result = false;
        // Each optional member is looked up in its own try block, so a failed lookup leaves only
        // that member null (GetMethod by name alone throws AmbiguousMatchException for an
        // overloaded name).
        try
        { mDecoder = t.GetMethod("Decoder", new Type[] { typeof(String), typeof(bool) }); }
        catch { }
        try
        { mWaitBarcodeScan = t.GetMethod("WaitBarcodeScan"); }
        catch { }
        try
        { mStopBarcodeScan = t.GetMethod("StopBarcodeScan"); }
        catch { }
        try
        {
          mDoKeyPress = t.GetMethod("DoKeyPress", new Type[] { typeof(char) });
          mDoKeyDown = t.GetMethod("DoKeyDown", new Type[] { typeof(Keys) });
          mDoKeyUp = t.GetMethod("DoKeyUp", new Type[] { typeof(Keys) });
        }
        catch { }
        try
        {
          eBarcodeScan = t.GetEvent("BarcodeScanEvent");
          // If the args type is absent, GetType returns null and GetProperty throws; the catch
          // leaves pBarcodeArg null while eBarcodeScan may already be set, which is why the add
          // accessor checks both.
          pBarcodeArg = a.GetType("PDTDevice.BarcodeScanArgs").GetProperty("Barcode", typeof(String));
        }
        catch { }
        try
        {
          pAlphaMode = t.GetProperty("AlphaMode", typeof(String));
          eAlphaPress = t.GetEvent("AlphaPressEvent");
          pAlphaModeArg = a.GetType("PDTDevice.AlphaPressArgs").GetProperty("AlphaMode", typeof(String));
        }
        catch { }
        try
        { pWLANActive = t.GetProperty("WLANActive", typeof(Boolean)); }
        catch { }
        // The device type needs a public parameterless constructor, and the result of its
        // Initialize is combined with any earlier failure.
        ConstructorInfo ci = t.GetConstructor(new Type[] { });
        pdtDevice = ci.Invoke(null);
        if (pdtDevice == null)
          Result = false;
        else
          Result = Result && (Boolean)mInitialize.Invoke(pdtDevice, null);
      }
      catch
      { Result = false; }
      return Result;
    }

    public void Terminate()
    {
      if (mTerminate != null) mTerminate.Invoke(pdtDevice, null);
    }

    public void Decoder(String Name, Boolean Enabled)
    {
      if (mDecoder != null) mDecoder.Invoke(pdtDevice, new object[] { Name, Enabled });
    }

    public void WaitBarcodeScan()
    {
      if (mWaitBarcodeScan != null) mWaitBarcodeScan.Invoke(pdtDevice, null);
    }

    public void StopBarcodeScan()
    {
      if (mStopBarcodeScan != null) mStopBarcodeScan.Invoke(pdtDevice, null);
    }

    public void DoKeyPress(char KeyChar)
    {
      if (mDoKeyPress != null) mDoKeyPress.Invoke(pdtDevice, new object[] { KeyChar });
    }

    public void DoKeyDown(Keys KeyCode)
    {
      if (mDoKeyDown != null) mDoKeyDown.Invoke(pdtDevice, new object[] { KeyCode });
    }

    public void DoKeyUp(Keys KeyCode)
    {
      if (mDoKeyUp != null) mDoKeyUp.Invoke(pdtDevice, new object[] { KeyCode });
    }
    #endregion

    #region "Properties"
    public String Version
    { get { return DllVersion; } }

    public String AlphaMode
    {
      get
      {
        String result = String.Empty;
        if (pAlphaMode != null)
          result = (String)pAlphaMode.GetValue(pdtDevice, null);
        return result;
      }
    }

    /// <summary>
    /// Reports true when the device exposes no WLANActive property.
    /// </summary>
    public bool WLANActive
    {
      get
      {
        bool result = true;
        if (pWLANActive != null)
          result = (bool)pWLANActive.GetValue(pdtDevice, null);
        return result;
      }
    }
    #endregion

    #region "Events"
    public event EventHandler<BarcodeScanArgs> BarcodeScanEvent
    {
      add
      {
        if (eBarcodeScan != null && pBarcodeArg != null && Handlers.ContainsKey(value) == false)
        {
          // The adapter reads the Barcode string from the device's own args by reflection and
          // raises the caller's handler with this wrapper as sender.
          Delegate d = new EventHandler<EventArgs>
            (
              (sender, e) => value(this, new BarcodeScanArgs((String)(pBarcodeArg.GetValue(e, null))))
            );
          eBarcodeScan.AddEventHandler(pdtDevice, d);
          Handlers.Add(value, d);
        }
      }
      remove
      {
        if (eBarcodeScan != null && Handlers.ContainsKey(value) == true)
        {
          Delegate d = (Delegate)Handlers[value];
          eBarcodeScan.RemoveEventHandler(pdtDevice, d);
          Handlers.Remove(value);
        }
      }
    }

    public event EventHandler<AlphaPressArgs> AlphaPressEvent
    {
      add
      {
        if (eAlphaPress != null && pAlphaModeArg != null && Handlers.ContainsKey(value) == false)
        {
          // Same adapter pattern as the barcode event, reading AlphaMode from the device's args
          // instead.
          Delegate d = new EventHandler<EventArgs>
            (
              (sender, e) => value(this, new AlphaPressArgs((String)(pAlphaModeArg.GetValue(e, null))))
            );
          eAlphaPress.AddEventHandler(pdtDevice, d);
          Handlers.Add(value, d);
        }
      }
      remove
      {
        if (eAlphaPress != null && Handlers.ContainsKey(value) == true)
        {
          Delegate d = (Delegate)Handlers[value];
          eAlphaPress.RemoveEventHandler(pdtDevice, d);
          Handlers.Remove(value);
        }
      }
    }
    #endregion
  }
}
