/*
 * Exposes LoadSumar to COM callers such as page script, and forwards each call through the
 * supplied beginInvoke delegate, which runs the load action with the given id.
 */
using System;

namespace eZdravieServer;

[System.Runtime.InteropServices.ComVisible(true)]
public class InfoFormScriptingObject
{
    private Action<string?> _loadSumarAction;
    private Func<Action, IAsyncResult> _beginInvoke;

    public InfoFormScriptingObject(Func<Action, IAsyncResult> beginInvoke, Action<string?> loadSumarAction)
    {
        this._beginInvoke = beginInvoke;
        this._loadSumarAction = loadSumarAction;
    }
    
    public void LoadSumar(string? jruzId)
    {
        _beginInvoke(() => { _loadSumarAction(jruzId); });
    }
}
