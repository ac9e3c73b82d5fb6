/*
 * Loads a product with the default arguments, activates it, and moves a camera along z in front of
 * the body, running one frame per position. At each distance exactly one LOD renderer, or none,
 * must be enabled. Disabling the camera then shows the renderers keep their last state.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SOLBENIX.Tests
{
  public class LodTests
  {
    [Fact]
    public void TheLevelShownFollowsTheScreenCoverage()
    {
      TestHost.Reset();
      var root = TestHost.Await(AssetLoader.Load(AssetData.PutProduct("product"), null)).skeletons[0].root.parent;
      root.gameObject.SetActive(true);
      var renderers = root.Cast<Transform>().Select(t => t.GetComponent<Renderer>()).Where(r => r != null).ToArray();
      var camera = new GameObject("camera").AddComponent<Camera>();

      // The body's bounds are centred at (-1, 1.8, 0), with a radius of about 1.4.
      foreach (var step in new[] { "3=Maximum", "10=Medium", "50=Low", "500=" }.Select(s => s.Split('=')))
      {
        // The camera faces the bounds centre at distances 3, 10, 50 and 500. These yield Maximum,
        // Medium, Low and nothing enabled.
        camera.transform.localPosition = new Vector3(-1, 1.8f, float.Parse(step[0]));
        StandInHost.RunFrame();
        // An empty level name means every renderer is disabled.
        Assert.Equal(step[1] == "" ? new string[0] : new[] { "Mesh 0 - " + step[1] + " LOD" }, renderers.Where(r => r.enabled).Select(r => r.name));
      }

      // With no camera the renderers stay as they are.
      camera.gameObject.SetActive(false);
      camera.transform.localPosition = new Vector3(-1, 1.8f, 3);
      StandInHost.RunFrame();
      // The renderers stay disabled from distance 500 although the inactive camera is now at
      // distance 3.
      Assert.DoesNotContain(renderers, r => r.enabled);
      UnityEngine.Object.DestroyImmediate(camera.gameObject);
    }
  }
}
