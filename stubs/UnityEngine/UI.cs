// Stand-in for Unity's UI (not the Unity engine): the parts that src/ and its prefabs use.
namespace UnityEngine.UI
{
  public class Selectable : MonoBehaviour
  {
    /// <summary>The one that Select was last called on.</summary>
    public static Selectable selected { get; private set; }
    public void Select() { selected = this; }
  }

  public class InputField : Selectable
  {
    public string text = "";
  }

  public class RawImage : MonoBehaviour
  {
    public Texture texture;
  }
}
