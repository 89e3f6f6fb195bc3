// The app's resource ids, kept in the repository as Xamarin projects keep Resource.designer.cs.
[assembly: Android.Runtime.ResourceDesignerAttribute("QuadaTec.DocTourist.Droid.Resource", IsApplication = true)]

namespace QuadaTec.DocTourist.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int bottom_left_corner = 2131296371;

            public const int bottom_right_corner = 2131296372;

            public const int gradient_border = 2131296373;

            public const int icon = 2131296374;

            public const int top_border_corners = 2131296375;

            public const int transparemt_background = 2131296376;
        }

        public partial class Id
        {
            public const int RootLayout = 2131361792;

            public const int btnAbout = 2131361793;

            public const int btnAdBrkDys = 2131361794;

            public const int btnAdCase = 2131361795;

            public const int btnAdCtOf = 2131361796;

            public const int btnAdPaid = 2131361797;

            public const int btnAdPymnt = 2131361798;

            public const int btnAddDrop = 2131361799;

            public const int btnBackup = 2131361800;

            public const int btnBrkDysDtls = 2131361801;

            public const int btnCasesDtls = 2131361802;

            public const int btnChangePass = 2131361803;

            public const int btnClearData = 2131361804;

            public const int btnCtOfsDtls = 2131361805;

            public const int btnDltDrp = 2131361806;

            public const int btnFnshDrp = 2131361807;

            public const int btnImport = 2131361808;

            public const int btnLogout = 2131361809;

            public const int btnMoveOnline = 2131361810;

            public const int btnNgtv = 2131361811;

            public const int btnNutral = 2131361812;

            public const int btnOffline = 2131361813;

            public const int btnOkDialogListTwlns = 2131361814;

            public const int btnOnline = 2131361815;

            public const int btnPaidsDtls = 2131361816;

            public const int btnPstv = 2131361817;

            public const int btnPymntDtls = 2131361818;

            public const int btnSeparator2 = 2131361819;

            public const int btnsSeparator = 2131361820;

            public const int lstDrops = 2131361821;

            public const int lstTwoLinesList = 2131361822;

            public const int pnlCntnr = 2131361823;

            public const int pnlInput = 2131361824;

            public const int pnlSuperRootLayout = 2131361825;

            public const int rootLayout = 2131361826;

            public const int txtBrkDys = 2131361827;

            public const int txtCssIncome = 2131361828;

            public const int txtCssNum = 2131361829;

            public const int txtCssRate = 2131361830;

            public const int txtDays = 2131361831;

            public const int txtEndDate = 2131361832;

            public const int txtFacilty = 2131361833;

            public const int txtFxd = 2131361834;

            public const int txtLine1 = 2131361835;

            public const int txtLine2 = 2131361836;

            public const int txtMsg = 2131361837;

            public const int txtName = 2131361838;

            public const int txtPrft = 2131361839;

            public const int txtRmnng = 2131361840;

            public const int txtStartDate = 2131361841;

            public const int txtTitle = 2131361842;

            public const int txtTtlCtOfs = 2131361843;

            public const int txtTtlCuts = 2131361844;

            public const int txtTtlDues = 2131361845;

            public const int txtTtlFxd = 2131361846;

            public const int txtTtlPaid = 2131361847;

            public const int txtTtlPymnts = 2131361848;
        }

        public partial class Layout
        {
            public const int DropViewer = 2131427328;

            public const int card_two_lines = 2131427329;

            public const int dialog_list_two_lines = 2131427330;

            public const int dialog_loading = 2131427331;

            public const int dialog_message = 2131427332;

            public const int home_page = 2131427333;

            public const int login_screen = 2131427334;
        }
    }
}
