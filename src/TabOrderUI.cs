/*
 * Moves keyboard focus through a list of selectables when Tab is released. It steps backwards
 * while either Shift is held and wraps around at both ends.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace SOLBENIX
{
  public class TabOrderUI : MonoBehaviour
  {
    public List<Selectable> tabOrder;
    int currentSelection = 0;

    void Start()
    {
      // Requires a non-empty list; focus starts on entry 0, matching the initial currentSelection.
      tabOrder[0].Select();
    }

    void Update()
    {
      if(Input.GetKeyUp(KeyCode.Tab))
      {
        if(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
          currentSelection--;
          if (currentSelection < 0)
          {
            // For example, with 4 entries, stepping back from 0 gives -1 + 4 = 3.
            currentSelection += tabOrder.Count;
          }
        }
        else
        { 
          currentSelection++;
          if (currentSelection >= tabOrder.Count)
          {
            currentSelection -= tabOrder.Count;
          }
        }

        tabOrder[currentSelection].Select(); 
      }
    }
  }
}
