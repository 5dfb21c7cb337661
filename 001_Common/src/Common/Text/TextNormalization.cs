namespace Common.Text {
    using System.Xml.Serialization;

    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class TextNormalization {
        
        private TextNormalizationLocaleGroup[] localeGroupsField;
        
        private TextNormalizationNormalizer[] normalizerField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("LocaleGroup", IsNullable=false)]
        public TextNormalizationLocaleGroup[] LocaleGroups {
            get {
                return this.localeGroupsField;
            }
            set {
                this.localeGroupsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Normalizer")]
        public TextNormalizationNormalizer[] Normalizer {
            get {
                return this.normalizerField;
            }
            set {
                this.normalizerField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class TextNormalizationLocaleGroup {
        
        private string[] localeField;
        
        private string aliasField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Locale")]
        public string[] Locale {
            get {
                return this.localeField;
            }
            set {
                this.localeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Alias {
            get {
                return this.aliasField;
            }
            set {
                this.aliasField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class TextNormalizationNormalizer {
        
        private TextNormalizationNormalizerReplace[] replaceField;
        
        private string nameField;
        
        private string localesField;
        
        private string localeGroupField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Replace")]
        public TextNormalizationNormalizerReplace[] Replace {
            get {
                return this.replaceField;
            }
            set {
                this.replaceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Locales {
            get {
                return this.localesField;
            }
            set {
                this.localesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string LocaleGroup {
            get {
                return this.localeGroupField;
            }
            set {
                this.localeGroupField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class TextNormalizationNormalizerReplace {
        
        private string findField;
        
        private string replaceField;
        
        private bool useRegexField;
        
        public TextNormalizationNormalizerReplace() {
            this.useRegexField = true;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Find {
            get {
                return this.findField;
            }
            set {
                this.findField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Replace {
            get {
                return this.replaceField;
            }
            set {
                this.replaceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(true)]
        public bool UseRegex {
            get {
                return this.useRegexField;
            }
            set {
                this.useRegexField = value;
            }
        }
    }
}
