using UnityEngine;
using UnityEngine.UI;

namespace SOLBENIX
{
  /// <summary>
  /// The FeedUI prefab's behaviour: shows the photo and gives the message that the user types.
  /// Its buttons call OnPost and OnCancel.
  /// </summary>
  public class FeedPostUI : MonoBehaviour
  {
    public RawImage image;
    public InputField message;

    Promise<string, Error> messagePromise;

    /// <summary>
    /// Accepted with the message when the user posts, rejected when the user cancels.
    /// </summary>
    public Promise<string, Error> Show(Texture2D photo)
    {
      image.texture = photo;
      messagePromise = new Promise<string, Error>();
      return messagePromise;
    }

    public void OnPost()
    {
      messagePromise.Accept(message.text);
    }

    public void OnCancel()
    {
      messagePromise.Reject(new Error("The user cancelled the post", "FPUI-1"));
    }
  }
}
