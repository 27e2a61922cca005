using UnityEngine;

namespace QuanoRen.Managers
{
    // Turns its light about the vertical axis, `speed` degrees a second.
    public class MoveLight : MonoBehaviour
    {
        public float speed;

        private void Update()
        {
            transform.Rotate(Vector3.up, speed * Time.deltaTime, Space.World);
        }
    }
}
