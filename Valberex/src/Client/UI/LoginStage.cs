/*
 * Activates the login-scene model that matches the chosen character class and hides every other
 * model.
 */
using UnityEngine;
using Valberex.Shared;

namespace Valberex.Client.UI
{
    // Giriş sahnesinde seçilen sınıfın 3B modelini arka plana koyar.
    public sealed class LoginStage : MonoBehaviour
    {
        [SerializeField] GameObject[] _classModels = new GameObject[0];

        public void Show(CharacterClass characterClass)
        {
            // Class values start at 1 for the first array slot, so a value of 0 gives -1, which
            // matches no slot and hides every model.
            int index = (int)characterClass - 1;
            for (int i = 0; i < _classModels.Length; i++)
            {
                _classModels[i].SetActive(i == index);
            }
        }
    }
}
