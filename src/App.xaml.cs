namespace MigrateSharePointToWordPress {
    
    public partial class App : System.Windows.Application {
    }
}
