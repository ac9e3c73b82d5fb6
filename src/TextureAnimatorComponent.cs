/*
 * Animates material texture offsets over time. Each TextureAnimator is built from an AnimatorDef
 * and either scrolls a texture in whole steps or steps through cells laid out in rows. It targets
 * either the main texture or a named detail texture. TextureAnimatorComponent collects animators
 * through AddAnimator. Each frame it recomputes every offset from real time since startup instead
 * of accumulating deltas, so the result depends only on the clock.
 */
using System.Collections.Generic;
using UnityEngine;
using SOLBENIX;

namespace SOLBENIX
{
enum TextureAnimatorType
{
  scrolling,
  cell
}

enum TextureAnimatorStage
{
  main,
  detail
}

class TextureAnimator
{
  public TextureAnimatorType type;
  public TextureAnimatorStage stage;
  public Material mat;
  /// <summary>
  /// The material property that the detail stage's texture was set as.
  /// </summary>
  public string detailTextureName;

  /// <summary>
  /// Step length shared by both kinds: 1 / stepsPerSecond for scrolling and secondsPerCell for
  /// cell.
  /// </summary>
  public float secondsPerStep;

  // scrolling
  public Vector2 initialOffset;
  public Vector2 scrollRate;

  // cell
  public int cellCount;
  public Vector2 cellSize;
  public int firstCellIndex;
  public Vector2 firstCellOffset;
  /// <summary>
  /// Row 0 holds firstRowColumnCount cells, and every later row holds otherRowColumnCount.
  /// </summary>
  public int firstRowColumnCount;
  public int otherRowColumnCount;

  /// <summary>
  /// A stage of 0 selects main and 1 selects detail; any other value leaves the default, main. An
  /// unrecognised def.type leaves type at scrolling with every step field zero.
  /// </summary>
  public TextureAnimator(Material mat, AnimatorDef def, int stage, string detailTextureName = null)
  {
    this.mat = mat;
    this.detailTextureName = detailTextureName;

    if (def.type == "scrolling") {
      type = TextureAnimatorType.scrolling;
      if (def.initialOffset != null)
        initialOffset = new Vector2(def.initialOffset[0], def.initialOffset[1]);
      else
        initialOffset = Vector2.zero;
      if (def.scrollRate != null)
        scrollRate = new Vector2(def.scrollRate[0], def.scrollRate[1]);
      else
        scrollRate = Vector2.zero;
      secondsPerStep = 1 / def.stepsPerSecond;
    }
    else if (def.type == "cell") {
      type = TextureAnimatorType.cell;
      if (def.cellSize != null)
        cellSize = new Vector2(def.cellSize[0], def.cellSize[1]);
      else
        cellSize = Vector2.one;
      if (def.firstCellOffset !=null)
        firstCellOffset = new Vector2(def.firstCellOffset[0], def.firstCellOffset[1]);
      else
        firstCellOffset = Vector2.zero;
      cellCount = def.cellCount;
      firstCellIndex = def.firstCellIndex;
      firstRowColumnCount = def.firstRowColumnCount;
      // Kept at least 1 because it is used as a divisor and modulus when locating cells past row
      // 0.
      otherRowColumnCount = Mathf.Max(1, def.otherRowColumnCount);
      secondsPerStep = def.secondsPerCell;
    }

    if (stage == 0) {
      this.stage = TextureAnimatorStage.main;
    }
    else if (stage == 1) {
      this.stage = TextureAnimatorStage.detail;
    }
  }
}

public class TextureAnimatorComponent : MonoBehaviour {

  /// <summary>
  /// Created on the first AddAnimator call, so Update does nothing until then.
  /// </summary>
  List<TextureAnimator> animators;

  public TextureAnimatorComponent()
  {
  }

  internal void AddAnimator(TextureAnimator animator)
  {
    if (animators == null)
      animators = new List<TextureAnimator> ();
    animators.Add(animator);
  }

  void Update()
  {
    if (animators == null)
      return;
  
    foreach (TextureAnimator animator in animators) {
      // Stage main drives _MainTex and detail drives the texture the detail stage was set as.
      string key = animator.stage == TextureAnimatorStage.main ? "_MainTex" : animator.detailTextureName;
      
      if (animator.type == TextureAnimatorType.scrolling) {
        // The offset moves in whole steps. After 2.6 s with 0.5 s steps, steps is 5 and the offset
        // is initialOffset + 5 * scrollRate.
        float steps = Mathf.Floor(Time.realtimeSinceStartup / animator.secondsPerStep);
        animator.mat.SetTextureOffset(key, animator.initialOffset + steps * animator.scrollRate);
      }
      else if (animator.type == TextureAnimatorType.cell) {
        // Adds the elapsed whole steps to firstCellIndex and wraps by cellCount, which must be
        // positive for this int modulus. For example, 7 steps with firstCellIndex 2 and cellCount
        // 6 give 9 % 6 = 3.
        int cellIndex = (Mathf.FloorToInt (Time.realtimeSinceStartup / animator.secondsPerStep) + animator.firstCellIndex) % animator.cellCount;
        // Cells below firstRowColumnCount sit in row 0; later cells fill rows of
        // otherRowColumnCount. With 2 and 4, cell 7 is 5 past row 0, giving row 1 + 5 / 4 = 2 and
        // column 5 % 4 = 1.
        int row = cellIndex >= animator.firstRowColumnCount ? (1 + (cellIndex - animator.firstRowColumnCount) / animator.otherRowColumnCount) : 0;
        int col = cellIndex >= animator.firstRowColumnCount ? (cellIndex - animator.firstRowColumnCount) % animator.otherRowColumnCount : cellIndex;
        // Each column and row shifts the offset by one cellSize from firstCellOffset; for example,
        // cellSize 0.25 at column 1, row 2 adds (0.25, 0.5). Setting the scale to cellSize makes
        // one cell span the texture's UV range.
        Vector2 offset = animator.firstCellOffset + Vector2.Scale(new Vector2(col, row), animator.cellSize);
        animator.mat.SetTextureOffset (key, offset);
        animator.mat.SetTextureScale (key, animator.cellSize);
      }
    }
  }
  
  
}

}
