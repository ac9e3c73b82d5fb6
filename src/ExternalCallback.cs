using System;
using System.Collections.Generic;
using UnityEngine;
using SOLBENIX.JSON;

namespace SOLBENIX
{
  /// <summary>
  /// Receives the page's answers on WebGL: the page sends a CallbackData as JSON to Callback on
  /// the "SOLBENIX ServiceProvider" object, and the callback registered under its id runs once.
  /// </summary>
  public class ExternalCallback : MonoBehaviour
  {
    int nextId = 1;
    Dictionary<int, Action<string>> callbacks = new Dictionary<int, Action<string>>();

    public int Register(Action<string> callback)
    {
      var id = nextId++;
      callbacks[id] = callback;
      return id;
    }

    public void Callback(string json)
    {
      ObjectParser.Load<CallbackData>(json).Match(callbackData => {
        Action<string> callback;
        if (callbacks.TryGetValue(callbackData.id, out callback)) {
          callbacks.Remove(callbackData.id);
          callback(callbackData.data);
        } else {
          Debug.LogError("No callback is waiting for id " + callbackData.id);
        }
      }, err => Debug.LogError("Callback data failed to parse: " + err));
    }
  }
}
