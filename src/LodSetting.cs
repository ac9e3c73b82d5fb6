namespace SOLBENIX
{
  /// <summary>
  /// The level shown while the asset covers at most maxCoveragePercent of the screen.
  /// </summary>
  public class LodSetting
  {
    public LodLevel lodLevel;
    public float maxCoveragePercent;

    public LodSetting(LodLevel lodLevel, float maxCoveragePercent)
    {
      this.lodLevel = lodLevel;
      this.maxCoveragePercent = maxCoveragePercent;
    }
  }
}
