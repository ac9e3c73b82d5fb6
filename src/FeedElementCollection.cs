/*
 * Posts a photo to a feed. An image whose longer side is over 1024 pixels is first scaled down.
 * The FeedUI prefab then shows it, and once that promise resolves the UI is destroyed and the JPG
 * is uploaded as base64 to a photo endpoint. The new photo's id is then posted as a "photo"
 * element to this collection. A failure anywhere also destroys the UI and is passed on as a
 * rejected promise.
 */
namespace SOLBENIX {
	using System;
	using UnityEngine;

	public class FeedElementCollection : RestCollection<FeedElementModel, FeedElementInfo> {

		protected override bool collapsed { get { return true; } }

		public Promise<FeedElementModel, Error> PostImage(Texture2D image) {
			var original = image;
			// Keeps the aspect ratio: 2048x1536 gives scale 1024/2048 = 0.5, so the copy is
			// 1024x768.
			if (Mathf.Max(image.width, image.height) > 1024) {
				var scaleFactor = image.width <= image.height
					? 1024f / image.height
					: 1024f / image.width;

				var width = Mathf.FloorToInt(image.width * scaleFactor);
				var height = Mathf.FloorToInt(image.height * scaleFactor);

				var resizedImage = new Texture2D(width, height);
				for (var x = 0; x < width; x++)
				{
					for (var y = 0; y < height; y++)
					{
						// Samples the source at normalized coordinates, so each target pixel
						// blends its neighbours bilinearly.
						resizedImage.SetPixel(x, y, image.GetPixelBilinear((float) x / width, (float) y / height));
					}
				}
				resizedImage.Apply();
				image = resizedImage;
			}
			var feedPostGO = UnityEngine.Object.Instantiate(Resources.Load("FeedUI")) as GameObject;
			var feedPost = feedPostGO.GetComponent<FeedPostUI>();
			return feedPost.Show(image).Then(newMessage => {
				UnityEngine.Object.Destroy(feedPostGO);

				var cache = ServiceProvider.Get().restCache;

				var photoUri = new Uri("https://api.photoservice.example/photo");

				var photoPostData = new PhotoPostData{
					imageData = Convert.ToBase64String(image.EncodeToJPG()),
				};
				// A copy resized above is ours, so it is released once encoded.
				if (image != original) UnityEngine.Object.Destroy(image);

				return cache.Post<PhotoModel, PhotoInfo, PhotoPostData>(photoUri, photoPostData).Then(photoModel => {
					var feedElementData = new FeedElementPhotoPostData();

					feedElementData.type = "photo";
					feedElementData.payload = new FeedElementPayloadPhotoPostData{ id = photoModel.id };

					// Posted under this collection's own id, so the element joins this feed.
					return cache.Post<FeedElementModel, FeedElementInfo, FeedElementPhotoPostData>(this.id, feedElementData);
				});
			}).Catch(error => {
				UnityEngine.Object.Destroy(feedPostGO);

				return new Promise<FeedElementModel, Error>(error);
			});
		}
	}
}
