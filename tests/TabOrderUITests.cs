/*
 * Tests that TabOrderUI moves the UI selection through its tabOrder list with Tab, and backwards
 * while Shift is held. Tab from the last field wraps to the first, and Shift+Tab from the first
 * wraps to the last. Press sets a key down and back up, then runs one frame, while Shift is held
 * down across several presses.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SOLBENIX.Tests
{
  public class TabOrderUITests
  {
    static void Press(KeyCode key)
    {
      StandInHost.SetKey(key, true);
      StandInHost.SetKey(key, false);
      StandInHost.RunFrame();
    }

    [Fact]
    public void TabMovesTheSelectionAndShiftTabMovesItBack()
    {
      var form = new GameObject("form");
      var fields = new List<Selectable> { form.AddComponent<InputField>(), form.AddComponent<InputField>(), form.AddComponent<InputField>() };
      form.AddComponent<TabOrderUI>().tabOrder = fields;

      // The first frame selects the first field in tabOrder.
      StandInHost.RunFrame();
      Assert.Same(fields[0], Selectable.selected);
      Press(KeyCode.Tab);
      Assert.Same(fields[1], Selectable.selected);

      StandInHost.SetKey(KeyCode.LeftShift, true);
      Press(KeyCode.Tab);
      Assert.Same(fields[0], Selectable.selected);
      Press(KeyCode.Tab);
      Assert.Same(fields[2], Selectable.selected);
      StandInHost.SetKey(KeyCode.LeftShift, false);

      Press(KeyCode.Tab);
      Assert.Same(fields[0], Selectable.selected);
      // Destroying the form keeps its TabOrderUI from acting in later frames.
      Object.DestroyImmediate(form);
    }
  }
}
