/*
 * Takes an EEPROM flag through setEEPROM; nothing is stored.
 */
namespace Phoenix.Output
{
    public class EmulatorInfo
    {
        public EmulatorInfo()
        {

        }

        public void setEEPROM(bool eeprom)
        {
        }
    }
}
