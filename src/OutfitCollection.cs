/*
 * REST collection of outfit models, with collapsed forced to true.
 */
namespace SOLBENIX {
	public class OutfitCollection : RestCollection<OutfitModel, OutfitInfo> {

		protected override bool collapsed { get { return true; } }
	}
}
