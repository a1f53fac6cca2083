/*
 * Shows only the group whose index equals the variant; an out-of-range variant hides them all.
 */
using UnityEngine;

namespace AlviLin
{
    public sealed class VariantGroups : MonoBehaviour, IVariantTarget
    {
        public GameObject[] Groups = new GameObject[0];
        public void ApplyVariant(int v)
        {
            for (int i = 0; i < Groups.Length; i++)
            {
                if (Groups[i]) { Groups[i].SetActive(i == v); }
            }
        }
    }
}
