// Stand-in for RootMotion FinalIK 1.9 (RootMotion.FinalIK: VRIK, IKSolver, TwistRelaxer), written
// from this program's calls only. No inverse kinematics is solved: the solver leaves the bones
// where the program put them.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        public void FixTransforms() { }
        public void Update() { }
    }

    public class VRIK : MonoBehaviour
    {
        public class References
        {
            // No bones are assigned here, so none are listed.
            public Transform[] GetTransforms() => new Transform[0];
        }

        public References references = new References();
        readonly IKSolver solver = new IKSolver();
        public IKSolver GetIKSolver() => solver;
    }

    public class TwistRelaxer : MonoBehaviour
    {
        public void Relax() { }
    }
}
