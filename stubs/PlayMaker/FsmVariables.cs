// Stand-in for the host: the variables of one FSM, found by name (null when absent).
using System.Linq;

namespace HutongGames.PlayMaker
{
    public class FsmVariables
    {
        public FsmInt[] IntVariables { get; set; } = new FsmInt[0];
        public FsmBool[] BoolVariables { get; set; } = new FsmBool[0];
        public FsmGameObject[] GameObjectVariables { get; set; } = new FsmGameObject[0];

        public FsmInt FindFsmInt(string name) { return IntVariables.FirstOrDefault(v => v.Name == name); }

        public FsmBool FindFsmBool(string name) { return BoolVariables.FirstOrDefault(v => v.Name == name); }

        public FsmGameObject FindFsmGameObject(string name) { return GameObjectVariables.FirstOrDefault(v => v.Name == name); }
    }
}
