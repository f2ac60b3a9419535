/*
 * Lists the roles a file plays in an update; explicit numbers keep values fixed if members are
 * reordered.
 */
namespace SharedCore.AutoUpdate
{
    public enum UpdateItemTypes
    {
        [EnumDescription("Primary EXE")]
        PrimaryExe = 0,

        [EnumDescription("Master XML")]
        MasterXML = 1,

        [EnumDescription("Update App")]
        UpdaterExe = 2,

        [EnumDescription("Dependant")]
        Dependant = 3,
    }

}
