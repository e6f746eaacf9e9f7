/*
 * A component holding one inspector-set flag, exposed as the hydraulic lock state.
 */
using UnityEngine;

namespace VehicleDynamics.AGX
{
    public class HydraulicLock : MonoBehaviour, IHydraulicLock
    {
        [SerializeField] private bool _isLocked;

        public bool IsLocked
        {
            get => _isLocked;
            set => _isLocked = value;
        }
    }
}
