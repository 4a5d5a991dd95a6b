namespace FenvaRo.Data {
    using System;
    using System.Data.Objects.DataClasses;
    using System.Data.EntityClient;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;

    #region Entities

    [EdmEntityType(NamespaceName="DbModel", Name="Tag")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class Tag : EntityObject
    {
        public static Tag CreateTag(long id, string humanReadableName, bool automated, byte family)
        {
            Tag tag = new Tag();
            tag.ID = id;
            tag.HumanReadableName = humanReadableName;
            tag.Automated = automated;
            tag.Family = family;
            return tag;
        }

        private long _ID;

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (_ID != value)
                {
                    ReportPropertyChanging("ID");
                    _ID = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("ID");
                }
            }
        }

        private string _HumanReadableName;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string HumanReadableName
        {
            get
            {
                return _HumanReadableName;
            }
            set
            {
                ReportPropertyChanging("HumanReadableName");
                _HumanReadableName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("HumanReadableName");
            }
        }

        private bool _Automated;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool Automated
        {
            get
            {
                return _Automated;
            }
            set
            {
                ReportPropertyChanging("Automated");
                _Automated = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Automated");
            }
        }

        private byte _Family;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte Family
        {
            get
            {
                return _Family;
            }
            set
            {
                ReportPropertyChanging("Family");
                _Family = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Family");
            }
        }


        #region Navigation Properties
    
        [XmlIgnore()]
        [SoapIgnore()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationProperty("DbModel", "FK_TemplateByTag_1_0", "TemplateByTag")]
        public EntityCollection<TemplateByTag> TemplateByTags
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<TemplateByTag>("DbModel.FK_TemplateByTag_1_0", "TemplateByTag");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<TemplateByTag>("DbModel.FK_TemplateByTag_1_0", "TemplateByTag", value);
                }
            }
        }

        #endregion

    }
    
    [EdmEntityType(NamespaceName="DbModel", Name="Template_DB")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class Template_DB : EntityObject
    {
        public static Template_DB CreateTemplate_DB(long id, string templateName, string xML, global::System.Guid authorID, global::System.DateTime dateModified, byte[] icon, byte[] previewFirstPage, byte[] previewEvenPages, byte[] previewOddPages, bool deleteable)
        {
            Template_DB template_DB = new Template_DB();
            template_DB.ID = id;
            template_DB.TemplateName = templateName;
            template_DB.XML = xML;
            template_DB.AuthorID = authorID;
            template_DB.DateModified = dateModified;
            template_DB.Icon = icon;
            template_DB.PreviewFirstPage = previewFirstPage;
            template_DB.PreviewEvenPages = previewEvenPages;
            template_DB.PreviewOddPages = previewOddPages;
            template_DB.Deleteable = deleteable;
            return template_DB;
        }

        private long _ID;

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (_ID != value)
                {
                    ReportPropertyChanging("ID");
                    _ID = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("ID");
                }
            }
        }

        private string _TemplateName;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string TemplateName
        {
            get
            {
                return _TemplateName;
            }
            set
            {
                ReportPropertyChanging("TemplateName");
                _TemplateName = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("TemplateName");
            }
        }

        private string _XML;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public string XML
        {
            get
            {
                return _XML;
            }
            set
            {
                ReportPropertyChanging("XML");
                _XML = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("XML");
            }
        }

        private global::System.Guid _AuthorID;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Guid AuthorID
        {
            get
            {
                return _AuthorID;
            }
            set
            {
                ReportPropertyChanging("AuthorID");
                _AuthorID = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("AuthorID");
            }
        }

        private global::System.DateTime _DateModified;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime DateModified
        {
            get
            {
                return _DateModified;
            }
            set
            {
                ReportPropertyChanging("DateModified");
                _DateModified = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("DateModified");
            }
        }

        private byte[] _Icon;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte[] Icon
        {
            get
            {
                return StructuralObject.GetValidValue(_Icon);
            }
            set
            {
                ReportPropertyChanging("Icon");
                _Icon = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("Icon");
            }
        }

        private byte[] _PreviewFirstPage;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte[] PreviewFirstPage
        {
            get
            {
                return StructuralObject.GetValidValue(_PreviewFirstPage);
            }
            set
            {
                ReportPropertyChanging("PreviewFirstPage");
                _PreviewFirstPage = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("PreviewFirstPage");
            }
        }

        private byte[] _PreviewEvenPages;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte[] PreviewEvenPages
        {
            get
            {
                return StructuralObject.GetValidValue(_PreviewEvenPages);
            }
            set
            {
                ReportPropertyChanging("PreviewEvenPages");
                _PreviewEvenPages = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("PreviewEvenPages");
            }
        }

        private byte[] _PreviewOddPages;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public byte[] PreviewOddPages
        {
            get
            {
                return StructuralObject.GetValidValue(_PreviewOddPages);
            }
            set
            {
                ReportPropertyChanging("PreviewOddPages");
                _PreviewOddPages = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("PreviewOddPages");
            }
        }

        private bool _Deleteable;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public bool Deleteable
        {
            get
            {
                return _Deleteable;
            }
            set
            {
                ReportPropertyChanging("Deleteable");
                _Deleteable = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("Deleteable");
            }
        }


        #region Navigation Properties
    
        [XmlIgnore()]
        [SoapIgnore()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationProperty("DbModel", "FK_TemplateByTag_0_0", "TemplateByTag")]
        public EntityCollection<TemplateByTag> TemplateByTags
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<TemplateByTag>("DbModel.FK_TemplateByTag_0_0", "TemplateByTag");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<TemplateByTag>("DbModel.FK_TemplateByTag_0_0", "TemplateByTag", value);
                }
            }
        }

        #endregion

    }
    
    [EdmEntityType(NamespaceName="DbModel", Name="TemplateByTag")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public class TemplateByTag : EntityObject
    {
        public static TemplateByTag CreateTemplateByTag(long primKey, long templateID, long tagID)
        {
            TemplateByTag templateByTag = new TemplateByTag();
            templateByTag.PrimKey = primKey;
            templateByTag.TemplateID = templateID;
            templateByTag.TagID = tagID;
            return templateByTag;
        }

        private long _PrimKey;

        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public long PrimKey
        {
            get
            {
                return _PrimKey;
            }
            set
            {
                if (_PrimKey != value)
                {
                    ReportPropertyChanging("PrimKey");
                    _PrimKey = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PrimKey");
                }
            }
        }

        private long _TemplateID;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long TemplateID
        {
            get
            {
                return _TemplateID;
            }
            set
            {
                ReportPropertyChanging("TemplateID");
                _TemplateID = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TemplateID");
            }
        }

        private long _TagID;

        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public long TagID
        {
            get
            {
                return _TagID;
            }
            set
            {
                ReportPropertyChanging("TagID");
                _TagID = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("TagID");
            }
        }


        #region Navigation Properties
    
        [XmlIgnore()]
        [SoapIgnore()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationProperty("DbModel", "FK_TemplateByTag_1_0", "Tag")]
        public Tag Tag
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Tag>("DbModel.FK_TemplateByTag_1_0", "Tag").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Tag>("DbModel.FK_TemplateByTag_1_0", "Tag").Value = value;
            }
        }

        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<Tag> TagReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Tag>("DbModel.FK_TemplateByTag_1_0", "Tag");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Tag>("DbModel.FK_TemplateByTag_1_0", "Tag", value);
                }
            }
        }

        [XmlIgnore()]
        [SoapIgnore()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationProperty("DbModel", "FK_TemplateByTag_0_0", "Template")]
        public Template_DB Template
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Template_DB>("DbModel.FK_TemplateByTag_0_0", "Template").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Template_DB>("DbModel.FK_TemplateByTag_0_0", "Template").Value = value;
            }
        }

        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<Template_DB> TemplateReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<Template_DB>("DbModel.FK_TemplateByTag_0_0", "Template");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<Template_DB>("DbModel.FK_TemplateByTag_0_0", "Template", value);
                }
            }
        }

        #endregion

    }

    #endregion

    
}
