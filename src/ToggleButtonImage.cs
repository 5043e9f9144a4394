/*
 * Shows OffImage on the Image component while State is even and OnImage while it is odd, checked
 * every frame, so other code toggles the button by changing State.
 */
using UnityEngine.UI;

    public class ToggleButtonImage : UnityEngine.MonoBehaviour {
        public UnityEngine.Sprite OnImage;
        public UnityEngine.Sprite OffImage;

        private Image buttonImage;
        public int State;

        void Start() {
            buttonImage = GetComponent<Image>();
            // Any value set in the Inspector is reset to 0 here.
            State = 0;
        }

        void Update() {
            // A negative odd State gives -1 and matches neither case, which leaves the sprite
            // unchanged.
            switch (State % 2) {
                case 0:
                    buttonImage.sprite = OffImage;
                    break;
                case 1:
                    buttonImage.sprite = OnImage;
                    break;
            }
        }
    }
