namespace Novell.Talsario.SystemUpdateService.Wsdl {
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    public class DeviceUpdateStatusRequest {
        
        private string deviceUIDField;
        
        private string updateUIDField;
        
        private string statusField;
        
        private string statusMessageKeyField;
        
        private string statusMessageParamsField;
        
        /// <remarks/>
        public string DeviceUID {
            get {
                return this.deviceUIDField;
            }
            set {
                this.deviceUIDField = value;
            }
        }
        
        /// <remarks/>
        public string UpdateUID {
            get {
                return this.updateUIDField;
            }
            set {
                this.updateUIDField = value;
            }
        }
        
        /// <remarks/>
        public string Status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        public string StatusMessageKey {
            get {
                return this.statusMessageKeyField;
            }
            set {
                this.statusMessageKeyField = value;
            }
        }
        
        /// <remarks/>
        public string StatusMessageParams {
            get {
                return this.statusMessageParamsField;
            }
            set {
                this.statusMessageParamsField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class DeviceUpdateStatusResponse {

        private string resultField;

        /// <remarks/>
        public string Result {
            get {
                return this.resultField;
            }
            set {
                this.resultField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    public class AssignedSystemUpdatesRequest {
        
        private string deviceIDField;
        
        /// <remarks/>
        public string DeviceID {
            get {
                return this.deviceIDField;
            }
            set {
                this.deviceIDField = value;
            }
        }
    }

    /// <remarks/>
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    public class AssignedSystemUpdatesResponseAssignedSystemUpdate {
        
        private string updateUIDField;
        
        private string nameField;
        
        private string sizeField;
        
        private string targetTypeField;
        
        private bool updateAvailableField;
        
        private AssignedSystemUpdatesResponseAssignedSystemUpdateIdentifier[] identifiersField;
        
        private string rebootControlField;
        
        private string baseVersionField;
        
        /// <remarks/>
        public string UpdateUID {
            get {
                return this.updateUIDField;
            }
            set {
                this.updateUIDField = value;
            }
        }
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public string Size {
            get {
                return this.sizeField;
            }
            set {
                this.sizeField = value;
            }
        }
        
        /// <remarks/>
        public string TargetType {
            get {
                return this.targetTypeField;
            }
            set {
                this.targetTypeField = value;
            }
        }
        
        /// <remarks/>
        public bool UpdateAvailable {
            get {
                return this.updateAvailableField;
            }
            set {
                this.updateAvailableField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Identifier", IsNullable=false)]
        public AssignedSystemUpdatesResponseAssignedSystemUpdateIdentifier[] Identifiers {
            get {
                return this.identifiersField;
            }
            set {
                this.identifiersField = value;
            }
        }
        
        /// <remarks/>
        public string RebootControl {
            get {
                return this.rebootControlField;
            }
            set {
                this.rebootControlField = value;
            }
        }
        
        /// <remarks/>
        public string BaseVersion {
            get {
                return this.baseVersionField;
            }
            set {
                this.baseVersionField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AssignedSystemUpdatesResponseAssignedSystemUpdateIdentifier {
        
        private string typeField;
        
        private string nameField;
        
        private string versionField;
        
        /// <remarks/>
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class ResetAssignedSystemUpdatesRequest {
        
        private string deviceIDField;
        
        private bool resetUpdatesField;
        
        /// <remarks/>
        public string DeviceID {
            get {
                return this.deviceIDField;
            }
            set {
                this.deviceIDField = value;
            }
        }
        
        /// <remarks/>
        public bool ResetUpdates {
            get {
                return this.resetUpdatesField;
            }
            set {
                this.resetUpdatesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    public class GetSystemUpdatesRequest {
        
        private string updateUIDField;
        
        private string deviceIDField;
        
        /// <remarks/>
        public string UpdateUID {
            get {
                return this.updateUIDField;
            }
            set {
                this.updateUIDField = value;
            }
        }
        
        /// <remarks/>
        public string DeviceID {
            get {
                return this.deviceIDField;
            }
            set {
                this.deviceIDField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AllAssignedSystemUpdateCommandsRequest {
        
        private string deviceUIDField;
        
        private string updateUIDField;
        
        /// <remarks/>
        public string DeviceUID {
            get {
                return this.deviceUIDField;
            }
            set {
                this.deviceUIDField = value;
            }
        }
        
        /// <remarks/>
        public string UpdateUID {
            get {
                return this.updateUIDField;
            }
            set {
                this.updateUIDField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand {
        
        private string commandUIDField;
        
        private string commandField;
        
        private string commandOptionsField;
        
        private string typeField;
        
        private string archField;
        
        private string targetTypeField;
        
        private string commandLocationField;

        private AllAssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] contentField;

        /// <remarks/>
        public string CommandUID {
            get {
                return this.commandUIDField;
            }
            set {
                this.commandUIDField = value;
            }
        }

        /// <remarks/>
        public string Command {
            get {
                return this.commandField;
            }
            set {
                this.commandField = value;
            }
        }

        /// <remarks/>
        public string CommandOptions {
            get {
                return this.commandOptionsField;
            }
            set {
                this.commandOptionsField = value;
            }
        }

        /// <remarks/>
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }

        /// <remarks/>
        public string Arch {
            get {
                return this.archField;
            }
            set {
                this.archField = value;
            }
        }

        /// <remarks/>
        public string TargetType {
            get {
                return this.targetTypeField;
            }
            set {
                this.targetTypeField = value;
            }
        }
        
        /// <remarks/>
        public string CommandLocation {
            get {
                return this.commandLocationField;
            }
            set {
                this.commandLocationField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Content")]
        public AllAssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] Content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AllAssignedSystemUpdateCommandsResponseSystemUpdateCommandContent {
        
        private string contentUIDField;

        private string nameField;

        private string destinationLocationField;

        private string[] alternateLocationField;

        /// <remarks/>
        public string ContentUID {
            get {
                return this.contentUIDField;
            }
            set {
                this.contentUIDField = value;
            }
        }

        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public string DestinationLocation {
            get {
                return this.destinationLocationField;
            }
            set {
                this.destinationLocationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AlternateLocation")]
        public string[] AlternateLocation {
            get {
                return this.alternateLocationField;
            }
            set {
                this.alternateLocationField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Serializable()]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    public class AssignedSystemUpdateCommandsRequest {
        
        private string deviceUIDField;
        
        private string updateUIDField;
        
        private string commandLocationField;
        
        /// <remarks/>
        public string DeviceUID {
            get {
                return this.deviceUIDField;
            }
            set {
                this.deviceUIDField = value;
            }
        }
        
        /// <remarks/>
        public string UpdateUID {
            get {
                return this.updateUIDField;
            }
            set {
                this.updateUIDField = value;
            }
        }
        
        /// <remarks/>
        public string CommandLocation {
            get {
                return this.commandLocationField;
            }
            set {
                this.commandLocationField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AssignedSystemUpdateCommandsResponseSystemUpdateCommand {
        
        private string commandUIDField;
        
        private string commandField;
        
        private string commandOptionsField;
        
        private string typeField;
        
        private string archField;
        
        private string targetTypeField;
        
        private string commandLocationField;

        private AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] contentField;

        /// <remarks/>
        public string CommandUID {
            get {
                return this.commandUIDField;
            }
            set {
                this.commandUIDField = value;
            }
        }

        /// <remarks/>
        public string Command {
            get {
                return this.commandField;
            }
            set {
                this.commandField = value;
            }
        }

        /// <remarks/>
        public string CommandOptions {
            get {
                return this.commandOptionsField;
            }
            set {
                this.commandOptionsField = value;
            }
        }

        /// <remarks/>
        public string Type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }

        /// <remarks/>
        public string Arch {
            get {
                return this.archField;
            }
            set {
                this.archField = value;
            }
        }

        /// <remarks/>
        public string TargetType {
            get {
                return this.targetTypeField;
            }
            set {
                this.targetTypeField = value;
            }
        }
        
        /// <remarks/>
        public string CommandLocation {
            get {
                return this.commandLocationField;
            }
            set {
                this.commandLocationField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Content")]
        public AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] Content {
            get {
                return this.contentField;
            }
            set {
                this.contentField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent {
        
        private string contentUIDField;

        private string nameField;

        private string destinationLocationField;

        private string[] alternateLocationField;

        /// <remarks/>
        public string ContentUID {
            get {
                return this.contentUIDField;
            }
            set {
                this.contentUIDField = value;
            }
        }

        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public string DestinationLocation {
            get {
                return this.destinationLocationField;
            }
            set {
                this.destinationLocationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AlternateLocation")]
        public string[] AlternateLocation {
            get {
                return this.alternateLocationField;
            }
            set {
                this.alternateLocationField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class getCurrentZeUSConfigRequest {
        
        private string currentZeUSVersionField;
        
        private string deviceUIDField;
        
        /// <remarks/>
        public string CurrentZeUSVersion {
            get {
                return this.currentZeUSVersionField;
            }
            set {
                this.currentZeUSVersionField = value;
            }
        }
        
        /// <remarks/>
        public string DeviceUID {
            get {
                return this.deviceUIDField;
            }
            set {
                this.deviceUIDField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.vendor.example/talsario/webservice/systemupdate")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Serializable()]
    public class getCurrentZeUSConfigResponse {
        
        private string zeUSMSIConfigField;
        
        /// <remarks/>
        public string ZeUSMSIConfig {
            get {
                return this.zeUSMSIConfigField;
            }
            set {
                this.zeUSMSIConfigField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class pingCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal pingCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class setDeviceUpdateStatusCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal setDeviceUpdateStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public DeviceUpdateStatusResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((DeviceUpdateStatusResponse)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class getAssignedSystemUpdatesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getAssignedSystemUpdatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class resetAssignedSystemUpdatesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal resetAssignedSystemUpdatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class getSystemUpdatesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getSystemUpdatesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class getAllAssignedSystemUpdateCommandsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getAllAssignedSystemUpdateCommandsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class getAssignedSystemUpdateCommandsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getAssignedSystemUpdateCommandsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class getCurrentZeUSConfigCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getCurrentZeUSConfigCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public getCurrentZeUSConfigResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((getCurrentZeUSConfigResponse)(this.results[0]));
            }
        }
    }
}
