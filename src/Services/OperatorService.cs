namespace ValraNix.API.Services
{
    public class OperatorService
    {
        // Description of the operator the system keeps for itself; the operator lists leave it out.
        public const string CMIOPERATORSYSTEM = "CMI_OPERATOR_SYSTEM";
    }
}
