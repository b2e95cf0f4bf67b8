/*
 * Owns one material per renderer and destroys it when the component is destroyed or the material
 * is replaced. Track adds the tracker when needed, ignores the material it already owns, and
 * otherwise destroys the old material first.
 */
using UnityEngine;

namespace QuanoTia.VFX
{
    public sealed class RarityOwnedMaterial : MonoBehaviour
    {
        private Material _owned;

        internal static void Track(Renderer renderer, Material material)
        {
            var tracker = renderer.GetComponent<RarityOwnedMaterial>();
            if (tracker == null)
                tracker = renderer.gameObject.AddComponent<RarityOwnedMaterial>();

            if (tracker._owned == material)
                return;

            tracker.Release();
            tracker._owned = material;
        }

        private void Release()
        {
            if (_owned != null)
                Destroy(_owned);

            _owned = null;
        }

        private void OnDestroy() => Release();
    }
}
