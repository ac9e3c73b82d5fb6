/*
 * Plain data holders: AssetInfo starts with an empty skeleton list, and CallbackData pairs an id
 * with text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLBENIX {
  public class AssetInfo {
    public AssetInfo() {
      skeletons = new List<SkeletonData>();
    }
    public List<SkeletonData> skeletons;
  }

  class CallbackData {
    public int id = 0;
    public string data = "";
  }
}
