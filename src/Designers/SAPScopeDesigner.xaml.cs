namespace UBIK.Interface.Module.SAP.Designers
{
    /// <summary>
    /// Interaction logic for SAPScopeDesigner.xaml
    /// </summary>
    public partial class SAPScopeDesigner
    {
        public SAPScopeDesigner()
        {
            InitializeComponent();
        }
    }
}
