/*
 * Pairs two pad devices and forwards each frame's button arrays to them, the first array to pad A
 * and the second to pad B, while the configurator is only stored.
 */
using Phoenix.Machine;
using Phoenix.Machine.CPU;
using Phoenix.Machine.CPU.Bus;
using Phoenix.Machine.Genesis;
using Phoenix.Machine.Utils;

namespace Phoenix.Machine.CPU.Bus
{
    [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.ArrayBoundsChecks, false)]
    [Unity.IL2CPP.CompilerServices.Il2CppSetOption(Unity.IL2CPP.CompilerServices.Option.NullChecks, false)]
    public class GenesisInput 
    {

        private Configurator conf;
        private IODevice padA;
        private IODevice padB;


        public GenesisInput(IODevice _padA, IODevice _padB,Configurator _configurator)
        {
            padA = _padA;
            padB = _padB;
            conf = _configurator;
        }

        /// <summary>
        /// Arrays are indexed in IODevice.BUTTON order, with 1 meaning held and 0 released.
        /// </summary>
        public void UpdateGamePads(byte[] gamepad1, byte[] gamepad2)
        {
            padA.UpdateGamePad(gamepad1);
            padB.UpdateGamePad(gamepad2);
        }
       
    }
}
