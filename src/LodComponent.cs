using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SOLBENIX
{
  /// <summary>
  /// Each frame, shows the renderers of the level that fits how much of the screen the asset
  /// covers, and hides the others.
  /// </summary>
  public class LodComponent : MonoBehaviour
  {
    public List<LodSetting> lodSettings;

    Dictionary<LodLevel, List<Renderer>> lodLevelToRenderers = new Dictionary<LodLevel, List<Renderer>>();

    public void SetLodMeshRenderers(Dictionary<LodLevel, List<Renderer>> lodLevelToRenderers)
    {
      this.lodLevelToRenderers = lodLevelToRenderers;
    }

    void Update()
    {
      var camera = Camera.main;
      // With no camera there is nothing to measure against, so the renderers stay as they are.
      if (camera == null) {
        return;
      }

      var level = GetLodLevel(GetCoveragePercent(camera));
      foreach (var pair in lodLevelToRenderers) {
        foreach (var meshRenderer in pair.Value) {
          meshRenderer.enabled = pair.Key == level && level != LodLevel.Hidden;
        }
      }
    }

    /// <summary>
    /// The first level, by maxCoveragePercent, that allows this coverage; above every setting,
    /// Maximum, which GetLodLevelsToLoad then loads.
    /// </summary>
    LodLevel GetLodLevel(float coveragePercent)
    {
      foreach (var lodSetting in lodSettings.OrderBy(setting => setting.maxCoveragePercent)) {
        if (lodSetting.maxCoveragePercent >= coveragePercent) {
          return lodSetting.lodLevel;
        }
      }
      return LodLevel.Maximum;
    }

    /// <summary>
    /// The share of the screen, in percent, taken by the disc that the renderers' bounding sphere
    /// projects to, the screen being as wide as the camera's field of view is high.
    /// </summary>
    float GetCoveragePercent(Camera camera)
    {
      var renderers = lodLevelToRenderers.Values.SelectMany(list => list).ToList();
      if (renderers.Count == 0) {
        return 0f;
      }

      var bounds = renderers[0].bounds;
      foreach (var meshRenderer in renderers.Skip(1)) {
        var rendererBounds = meshRenderer.bounds;
        bounds.Encapsulate(rendererBounds.min);
        bounds.Encapsulate(rendererBounds.max);
      }

      var radius = bounds.extents.magnitude;
      var distance = Vector3.Distance(camera.transform.position, bounds.center);
      if (distance <= radius) {
        return 100f;
      }

      var halfHeight = distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
      return Mathf.Min(100f, 100f * Mathf.PI * radius * radius / (4f * halfHeight * halfHeight));
    }
  }
}
