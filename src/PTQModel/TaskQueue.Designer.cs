using System;
using System.ComponentModel;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Runtime.Serialization;
using System.Xml.Serialization;

[assembly: EdmSchemaAttribute()]
[assembly: EdmRelationshipAttribute("PTQModel", "FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker", System.Data.Metadata.Edm.RelationshipMultiplicity.One, typeof(PTQModel.tq_qmt_tracker), "tq_global_qmt", System.Data.Metadata.Edm.RelationshipMultiplicity.ZeroOrOne, typeof(PTQModel.tq_global_qmt), true)]
[assembly: EdmRelationshipAttribute("PTQModel", "FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker", System.Data.Metadata.Edm.RelationshipMultiplicity.ZeroOrOne, typeof(PTQModel.tq_qmt_tracker), "tq_task_execution", System.Data.Metadata.Edm.RelationshipMultiplicity.Many, typeof(PTQModel.tq_task_execution), true)]
[assembly: EdmRelationshipAttribute("PTQModel", "FK_tq_task_execution_1_tq_task_queue", "tq_task_queue", System.Data.Metadata.Edm.RelationshipMultiplicity.One, typeof(PTQModel.tq_task_queue), "tq_task_execution", System.Data.Metadata.Edm.RelationshipMultiplicity.Many, typeof(PTQModel.tq_task_execution), true)]

namespace PTQModel
{
    #region Contexts
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    public partial class TQEntities : ObjectContext
    {
        #region Constructors
    
        /// <summary>
        /// Initializes a new TQEntities object using the connection string found in the 'TQEntities' section of the application configuration file.
        /// </summary>
        public TQEntities() : base("name=TQEntities", "TQEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }
    
        /// <summary>
        /// Initialize a new TQEntities object.
        /// </summary>
        public TQEntities(string connectionString) : base(connectionString, "TQEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }
    
        /// <summary>
        /// Initialize a new TQEntities object.
        /// </summary>
        public TQEntities(EntityConnection connection) : base(connection, "TQEntities")
        {
            this.ContextOptions.LazyLoadingEnabled = true;
            OnContextCreated();
        }
    
        #endregion
        #region Partial Methods
    
        partial void OnContextCreated();
    
        #endregion
        #region ObjectSet Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<tq_global_qmt> tq_global_qmt
        {
            get
            {
                if ((this._tq_global_qmt == null))
                {
                    this._tq_global_qmt = base.CreateObjectSet<tq_global_qmt>("tq_global_qmt");
                }
                return this._tq_global_qmt;
            }
        }
        private ObjectSet<tq_global_qmt> _tq_global_qmt;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<tq_map> tq_map
        {
            get
            {
                if ((this._tq_map == null))
                {
                    this._tq_map = base.CreateObjectSet<tq_map>("tq_map");
                }
                return this._tq_map;
            }
        }
        private ObjectSet<tq_map> _tq_map;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<tq_qmt_tracker> tq_qmt_tracker
        {
            get
            {
                if ((this._tq_qmt_tracker == null))
                {
                    this._tq_qmt_tracker = base.CreateObjectSet<tq_qmt_tracker>("tq_qmt_tracker");
                }
                return this._tq_qmt_tracker;
            }
        }
        private ObjectSet<tq_qmt_tracker> _tq_qmt_tracker;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<tq_task_execution> tq_task_execution
        {
            get
            {
                if ((this._tq_task_execution == null))
                {
                    this._tq_task_execution = base.CreateObjectSet<tq_task_execution>("tq_task_execution");
                }
                return this._tq_task_execution;
            }
        }
        private ObjectSet<tq_task_execution> _tq_task_execution;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        public ObjectSet<tq_task_queue> tq_task_queue
        {
            get
            {
                if ((this._tq_task_queue == null))
                {
                    this._tq_task_queue = base.CreateObjectSet<tq_task_queue>("tq_task_queue");
                }
                return this._tq_task_queue;
            }
        }
        private ObjectSet<tq_task_queue> _tq_task_queue;

        #endregion
        #region AddTo Methods
    
        /// <summary>
        /// Deprecated Method for adding a new object to the tq_global_qmt EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTotq_global_qmt(tq_global_qmt tq_global_qmt)
        {
            base.AddObject("tq_global_qmt", tq_global_qmt);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the tq_map EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTotq_map(tq_map tq_map)
        {
            base.AddObject("tq_map", tq_map);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the tq_qmt_tracker EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTotq_qmt_tracker(tq_qmt_tracker tq_qmt_tracker)
        {
            base.AddObject("tq_qmt_tracker", tq_qmt_tracker);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the tq_task_execution EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTotq_task_execution(tq_task_execution tq_task_execution)
        {
            base.AddObject("tq_task_execution", tq_task_execution);
        }
    
        /// <summary>
        /// Deprecated Method for adding a new object to the tq_task_queue EntitySet. Consider using the .Add method of the associated ObjectSet&lt;T&gt; property instead.
        /// </summary>
        public void AddTotq_task_queue(tq_task_queue tq_task_queue)
        {
            base.AddObject("tq_task_queue", tq_task_queue);
        }

        #endregion
    }
    

    #endregion
    #region Entities
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="PTQModel", Name="tq_global_qmt")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class tq_global_qmt : EntityObject
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new tq_global_qmt object.
        /// </summary>
        /// <param name="expiry_date">Initial value of the expiry_date property.</param>
        /// <param name="global_qmt_id">Initial value of the global_qmt_id property.</param>
        public static tq_global_qmt Createtq_global_qmt(global::System.DateTime expiry_date, global::System.Int64 global_qmt_id)
        {
            tq_global_qmt tq_global_qmt = new tq_global_qmt();
            tq_global_qmt.expiry_date = expiry_date;
            tq_global_qmt.global_qmt_id = global_qmt_id;
            return tq_global_qmt;
        }

        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime expiry_date
        {
            get
            {
                return _expiry_date;
            }
            set
            {
                OnexpiryDateChanging(value);
                ReportPropertyChanging("expiry_date");
                _expiry_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("expiry_date");
                OnexpiryDateChanged();
            }
        }
        private global::System.DateTime _expiry_date;
        partial void OnexpiryDateChanging(global::System.DateTime value);
        partial void OnexpiryDateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 global_qmt_id
        {
            get
            {
                return _global_qmt_id;
            }
            set
            {
                if (_global_qmt_id != value)
                {
                    Onglobal_qmt_idChanging(value);
                    ReportPropertyChanging("global_qmt_id");
                    _global_qmt_id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("global_qmt_id");
                    Onglobal_qmt_idChanged();
                }
            }
        }
        private global::System.Int64 _global_qmt_id;
        partial void Onglobal_qmt_idChanging(global::System.Int64 value);
        partial void Onglobal_qmt_idChanged();

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker")]
        public tq_qmt_tracker tq_qmt_tracker
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<tq_qmt_tracker> tq_qmt_trackerReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_qmt_tracker", value);
                }
            }
        }

        #endregion
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="PTQModel", Name="tq_map")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class tq_map : EntityObject
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new tq_map object.
        /// </summary>
        /// <param name="prefkey">Initial value of the prefkey property.</param>
        /// <param name="prefvalue">Initial value of the prefvalue property.</param>
        /// <param name="task_id">Initial value of the task_id property.</param>
        public static tq_map Createtq_map(global::System.String prefkey, global::System.String prefvalue, global::System.Int64 task_id)
        {
            tq_map tq_map = new tq_map();
            tq_map.prefkey = prefkey;
            tq_map.prefvalue = prefvalue;
            tq_map.task_id = task_id;
            return tq_map;
        }

        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String prefkey
        {
            get
            {
                return _prefkey;
            }
            set
            {
                if (_prefkey != value)
                {
                    PrefkeyChanging(value);
                    ReportPropertyChanging("prefkey");
                    _prefkey = StructuralObject.SetValidValue(value, false);
                    ReportPropertyChanged("prefkey");
                    PrefkeyChanged();
                }
            }
        }
        private global::System.String _prefkey;
        partial void PrefkeyChanging(global::System.String value);
        partial void PrefkeyChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String prefvalue
        {
            get
            {
                return _prefvalue;
            }
            set
            {
                OnprefvalueChanging(value);
                ReportPropertyChanging("prefvalue");
                _prefvalue = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("prefvalue");
                OnprefvalueChanged();
            }
        }
        private global::System.String _prefvalue;
        partial void OnprefvalueChanging(global::System.String value);
        partial void OnprefvalueChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 task_id
        {
            get
            {
                return _task_id;
            }
            set
            {
                if (_task_id != value)
                {
                    Ontask_idChanging(value);
                    ReportPropertyChanging("task_id");
                    _task_id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("task_id");
                    Ontask_idChanged();
                }
            }
        }
        private global::System.Int64 _task_id;
        partial void Ontask_idChanging(global::System.Int64 value);
        partial void Ontask_idChanged();

        #endregion
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="PTQModel", Name="tq_qmt_tracker")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class tq_qmt_tracker : EntityObject
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new tq_qmt_tracker object.
        /// </summary>
        /// <param name="qmt_id">Initial value of the qmt_id property.</param>
        /// <param name="client_id">Initial value of the client_id property.</param>
        /// <param name="logged_date">Initial value of the logged_date property.</param>
        public static tq_qmt_tracker Createtq_qmt_tracker(global::System.Int64 qmt_id, global::System.String client_id, global::System.DateTime logged_date)
        {
            tq_qmt_tracker tq_qmt_tracker = new tq_qmt_tracker();
            tq_qmt_tracker.qmt_id = qmt_id;
            tq_qmt_tracker.client_id = client_id;
            tq_qmt_tracker.logged_date = logged_date;
            return tq_qmt_tracker;
        }

        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 qmt_id
        {
            get
            {
                return _qmt_id;
            }
            set
            {
                if (_qmt_id != value)
                {
                    Onqmt_idChanging(value);
                    ReportPropertyChanging("qmt_id");
                    _qmt_id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("qmt_id");
                    Onqmt_idChanged();
                }
            }
        }
        private global::System.Int64 _qmt_id;
        partial void Onqmt_idChanging(global::System.Int64 value);
        partial void Onqmt_idChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String client_id
        {
            get
            {
                return _client_id;
            }
            set
            {
                Onclient_idChanging(value);
                ReportPropertyChanging("client_id");
                _client_id = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("client_id");
                Onclient_idChanged();
            }
        }
        private global::System.String _client_id;
        partial void Onclient_idChanging(global::System.String value);
        partial void Onclient_idChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime logged_date
        {
            get
            {
                return _logged_date;
            }
            set
            {
                Onlogged_dateChanging(value);
                ReportPropertyChanging("logged_date");
                _logged_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("logged_date");
                Onlogged_dateChanged();
            }
        }
        private global::System.DateTime _logged_date;
        partial void Onlogged_dateChanging(global::System.DateTime value);
        partial void Onlogged_dateChanged();

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_global_qmt_3_tq_qmt_tracker", "tq_global_qmt")]
        public tq_global_qmt tq_global_qmt
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_global_qmt>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_global_qmt").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_global_qmt>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_global_qmt").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<tq_global_qmt> tq_global_qmtReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_global_qmt>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_global_qmt");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<tq_global_qmt>("PTQModel.FK_tq_global_qmt_3_tq_qmt_tracker", "tq_global_qmt", value);
                }
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_task_execution_2_tq_qmt_tracker", "tq_task_execution")]
        public EntityCollection<tq_task_execution> tq_task_execution
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<tq_task_execution>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_task_execution");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<tq_task_execution>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_task_execution", value);
                }
            }
        }

        #endregion
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="PTQModel", Name="tq_task_execution")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class tq_task_execution : EntityObject
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new tq_task_execution object.
        /// </summary>
        /// <param name="next_execution_date">Initial value of the next_execution_date property.</param>
        /// <param name="execution_status">Initial value of the execution_status property.</param>
        /// <param name="pending_retries">Initial value of the pending_retries property.</param>
        /// <param name="expiry_date">Initial value of the expiry_date property.</param>
        /// <param name="create_date">Initial value of the create_date property.</param>
        /// <param name="task_id">Initial value of the task_id property.</param>
        public static tq_task_execution Createtq_task_execution(global::System.DateTime next_execution_date, global::System.String execution_status, global::System.Int16 pending_retries, global::System.DateTime expiry_date, global::System.DateTime create_date, global::System.Int64 task_id)
        {
            tq_task_execution tq_task_execution = new tq_task_execution();
            tq_task_execution.next_execution_date = next_execution_date;
            tq_task_execution.execution_status = execution_status;
            tq_task_execution.pending_retries = pending_retries;
            tq_task_execution.expiry_date = expiry_date;
            tq_task_execution.create_date = create_date;
            tq_task_execution.task_id = task_id;
            return tq_task_execution;
        }

        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime next_execution_date
        {
            get
            {
                return _next_execution_date;
            }
            set
            {
                Onnext_execution_dateChanging(value);
                ReportPropertyChanging("next_execution_date");
                _next_execution_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("next_execution_date");
                Onnext_execution_dateChanged();
            }
        }
        private global::System.DateTime _next_execution_date;
        partial void Onnext_execution_dateChanging(global::System.DateTime value);
        partial void Onnext_execution_dateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String execution_status
        {
            get
            {
                return _execution_status;
            }
            set
            {
                Onexecution_statusChanging(value);
                ReportPropertyChanging("execution_status");
                _execution_status = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("execution_status");
                Onexecution_statusChanged();
            }
        }
        private global::System.String _execution_status;
        partial void Onexecution_statusChanging(global::System.String value);
        partial void Onexecution_statusChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String error_details
        {
            get
            {
                return _error_details;
            }
            set
            {
                Onerror_detailsChanging(value);
                ReportPropertyChanging("error_details");
                _error_details = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("error_details");
                Onerror_detailsChanged();
            }
        }
        private global::System.String _error_details;
        partial void Onerror_detailsChanging(global::System.String value);
        partial void Onerror_detailsChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int16 pending_retries
        {
            get
            {
                return _pending_retries;
            }
            set
            {
                if (_pending_retries != value)
                {
                    Onpending_retriesChanging(value);
                    ReportPropertyChanging("pending_retries");
                    _pending_retries = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("pending_retries");
                    Onpending_retriesChanged();
                }
            }
        }
        private global::System.Int16 _pending_retries;
        partial void Onpending_retriesChanging(global::System.Int16 value);
        partial void Onpending_retriesChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime expiry_date
        {
            get
            {
                return _expiry_date;
            }
            set
            {
                OnexpiryDateChanging(value);
                ReportPropertyChanging("expiry_date");
                _expiry_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("expiry_date");
                OnexpiryDateChanged();
            }
        }
        private global::System.DateTime _expiry_date;
        partial void OnexpiryDateChanging(global::System.DateTime value);
        partial void OnexpiryDateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime create_date
        {
            get
            {
                return _create_date;
            }
            set
            {
                Oncreate_dateChanging(value);
                ReportPropertyChanging("create_date");
                _create_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("create_date");
                Oncreate_dateChanged();
            }
        }
        private global::System.DateTime _create_date;
        partial void Oncreate_dateChanging(global::System.DateTime value);
        partial void Oncreate_dateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.DateTime> started_date
        {
            get
            {
                return _started_date;
            }
            set
            {
                Onstarted_dateChanging(value);
                ReportPropertyChanging("started_date");
                _started_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("started_date");
                Onstarted_dateChanged();
            }
        }
        private Nullable<global::System.DateTime> _started_date;
        partial void Onstarted_dateChanging(Nullable<global::System.DateTime> value);
        partial void Onstarted_dateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.DateTime> completion_date
        {
            get
            {
                return _completion_date;
            }
            set
            {
                Oncompletion_dateChanging(value);
                ReportPropertyChanging("completion_date");
                _completion_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("completion_date");
                Oncompletion_dateChanged();
            }
        }
        private Nullable<global::System.DateTime> _completion_date;
        partial void Oncompletion_dateChanging(Nullable<global::System.DateTime> value);
        partial void Oncompletion_dateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 task_id
        {
            get
            {
                return _task_id;
            }
            set
            {
                if (_task_id != value)
                {
                    Ontask_idChanging(value);
                    ReportPropertyChanging("task_id");
                    _task_id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("task_id");
                    Ontask_idChanged();
                }
            }
        }
        private global::System.Int64 _task_id;
        partial void Ontask_idChanging(global::System.Int64 value);
        partial void Ontask_idChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.Int64> qmt_id
        {
            get
            {
                return _qmt_id;
            }
            set
            {
                Onqmt_idChanging(value);
                ReportPropertyChanging("qmt_id");
                _qmt_id = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("qmt_id");
                Onqmt_idChanged();
            }
        }
        private Nullable<global::System.Int64> _qmt_id;
        partial void Onqmt_idChanging(Nullable<global::System.Int64> value);
        partial void Onqmt_idChanged();

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker")]
        public tq_qmt_tracker tq_qmt_tracker
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<tq_qmt_tracker> tq_qmt_trackerReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<tq_qmt_tracker>("PTQModel.FK_tq_task_execution_2_tq_qmt_tracker", "tq_qmt_tracker", value);
                }
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_task_execution_1_tq_task_queue", "tq_task_queue")]
        public tq_task_queue tq_task_queue
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_task_queue>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_queue").Value;
            }
            set
            {
                ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_task_queue>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_queue").Value = value;
            }
        }
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [BrowsableAttribute(false)]
        [DataMemberAttribute()]
        public EntityReference<tq_task_queue> tq_task_queueReference
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedReference<tq_task_queue>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_queue");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedReference<tq_task_queue>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_queue", value);
                }
            }
        }

        #endregion
    }
    
    /// <summary>
    /// No Metadata Documentation available.
    /// </summary>
    [EdmEntityTypeAttribute(NamespaceName="PTQModel", Name="tq_task_queue")]
    [Serializable()]
    [DataContractAttribute(IsReference=true)]
    public partial class tq_task_queue : EntityObject
    {
        #region Factory Method
    
        /// <summary>
        /// Create a new tq_task_queue object.
        /// </summary>
        /// <param name="task_id">Initial value of the task_id property.</param>
        /// <param name="task_uuid">Initial value of the task_uuid property.</param>
        /// <param name="task_type">Initial value of the task_type property.</param>
        /// <param name="task_data">Initial value of the task_data property.</param>
        /// <param name="task_owner_type">Initial value of the task_owner_type property.</param>
        /// <param name="client_version">Initial value of the client_version property.</param>
        /// <param name="scheduled_date">Initial value of the scheduled_date property.</param>
        /// <param name="expiry_date">Initial value of the expiry_date property.</param>
        /// <param name="db_creation_date">Initial value of the db_creation_date property.</param>
        public static tq_task_queue Createtq_task_queue(global::System.Int64 task_id, global::System.String task_uuid, global::System.String task_type, global::System.String task_data, global::System.String task_owner_type, global::System.String client_version, global::System.DateTime scheduled_date, global::System.DateTime expiry_date, global::System.DateTime db_creation_date)
        {
            tq_task_queue tq_task_queue = new tq_task_queue();
            tq_task_queue.task_id = task_id;
            tq_task_queue.task_uuid = task_uuid;
            tq_task_queue.task_type = task_type;
            tq_task_queue.task_data = task_data;
            tq_task_queue.task_owner_type = task_owner_type;
            tq_task_queue.client_version = client_version;
            tq_task_queue.scheduled_date = scheduled_date;
            tq_task_queue.expiry_date = expiry_date;
            tq_task_queue.db_creation_date = db_creation_date;
            return tq_task_queue;
        }

        #endregion
        #region Primitive Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 task_id
        {
            get
            {
                return _task_id;
            }
            set
            {
                if (_task_id != value)
                {
                    Ontask_idChanging(value);
                    ReportPropertyChanging("task_id");
                    _task_id = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("task_id");
                    Ontask_idChanged();
                }
            }
        }
        private global::System.Int64 _task_id;
        partial void Ontask_idChanging(global::System.Int64 value);
        partial void Ontask_idChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String task_uuid
        {
            get
            {
                return _task_uuid;
            }
            set
            {
                Ontask_uuidChanging(value);
                ReportPropertyChanging("task_uuid");
                _task_uuid = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("task_uuid");
                Ontask_uuidChanged();
            }
        }
        private global::System.String _task_uuid;
        partial void Ontask_uuidChanging(global::System.String value);
        partial void Ontask_uuidChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String task_type
        {
            get
            {
                return _task_type;
            }
            set
            {
                Ontask_typeChanging(value);
                ReportPropertyChanging("task_type");
                _task_type = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("task_type");
                Ontask_typeChanged();
            }
        }
        private global::System.String _task_type;
        partial void Ontask_typeChanging(global::System.String value);
        partial void Ontask_typeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String task_data
        {
            get
            {
                return _task_data;
            }
            set
            {
                Ontask_dataChanging(value);
                ReportPropertyChanging("task_data");
                _task_data = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("task_data");
                Ontask_dataChanged();
            }
        }
        private global::System.String _task_data;
        partial void Ontask_dataChanging(global::System.String value);
        partial void Ontask_dataChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String task_owner_type
        {
            get
            {
                return _task_owner_type;
            }
            set
            {
                Ontask_owner_typeChanging(value);
                ReportPropertyChanging("task_owner_type");
                _task_owner_type = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("task_owner_type");
                Ontask_owner_typeChanged();
            }
        }
        private global::System.String _task_owner_type;
        partial void Ontask_owner_typeChanging(global::System.String value);
        partial void Ontask_owner_typeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String task_owner_value
        {
            get
            {
                return _task_owner_value;
            }
            set
            {
                Ontask_owner_valueChanging(value);
                ReportPropertyChanging("task_owner_value");
                _task_owner_value = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("task_owner_value");
                Ontask_owner_valueChanged();
            }
        }
        private global::System.String _task_owner_value;
        partial void Ontask_owner_valueChanging(global::System.String value);
        partial void Ontask_owner_valueChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String linked_entity_id
        {
            get
            {
                return _linked_entity_id;
            }
            set
            {
                Onlinked_entity_idChanging(value);
                ReportPropertyChanging("linked_entity_id");
                _linked_entity_id = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("linked_entity_id");
                Onlinked_entity_idChanged();
            }
        }
        private global::System.String _linked_entity_id;
        partial void Onlinked_entity_idChanging(global::System.String value);
        partial void Onlinked_entity_idChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public global::System.String linked_entity_type
        {
            get
            {
                return _linked_entity_type;
            }
            set
            {
                Onlinked_entity_typeChanging(value);
                ReportPropertyChanging("linked_entity_type");
                _linked_entity_type = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("linked_entity_type");
                Onlinked_entity_typeChanged();
            }
        }
        private global::System.String _linked_entity_type;
        partial void Onlinked_entity_typeChanging(global::System.String value);
        partial void Onlinked_entity_typeChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String client_version
        {
            get
            {
                return _client_version;
            }
            set
            {
                Onclient_versionChanging(value);
                ReportPropertyChanging("client_version");
                _client_version = StructuralObject.SetValidValue(value, false);
                ReportPropertyChanged("client_version");
                Onclient_versionChanged();
            }
        }
        private global::System.String _client_version;
        partial void Onclient_versionChanging(global::System.String value);
        partial void Onclient_versionChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime scheduled_date
        {
            get
            {
                return _scheduled_date;
            }
            set
            {
                Onscheduled_dateChanging(value);
                ReportPropertyChanging("scheduled_date");
                _scheduled_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("scheduled_date");
                Onscheduled_dateChanged();
            }
        }
        private global::System.DateTime _scheduled_date;
        partial void Onscheduled_dateChanging(global::System.DateTime value);
        partial void Onscheduled_dateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=true)]
        [DataMemberAttribute()]
        public Nullable<global::System.Int16> retry_count
        {
            get
            {
                return _retry_count;
            }
            set
            {
                Onretry_countChanging(value);
                ReportPropertyChanging("retry_count");
                _retry_count = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("retry_count");
                Onretry_countChanged();
            }
        }
        private Nullable<global::System.Int16> _retry_count;
        partial void Onretry_countChanging(Nullable<global::System.Int16> value);
        partial void Onretry_countChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime expiry_date
        {
            get
            {
                return _expiry_date;
            }
            set
            {
                OnexpiryDateChanging(value);
                ReportPropertyChanging("expiry_date");
                _expiry_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("expiry_date");
                OnexpiryDateChanged();
            }
        }
        private global::System.DateTime _expiry_date;
        partial void OnexpiryDateChanging(global::System.DateTime value);
        partial void OnexpiryDateChanged();
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.DateTime db_creation_date
        {
            get
            {
                return _db_creation_date;
            }
            set
            {
                Ondb_creation_dateChanging(value);
                ReportPropertyChanging("db_creation_date");
                _db_creation_date = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("db_creation_date");
                Ondb_creation_dateChanged();
            }
        }
        private global::System.DateTime _db_creation_date;
        partial void Ondb_creation_dateChanging(global::System.DateTime value);
        partial void Ondb_creation_dateChanged();

        #endregion

        #region Navigation Properties
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [XmlIgnoreAttribute()]
        [SoapIgnoreAttribute()]
        [DataMemberAttribute()]
        [EdmRelationshipNavigationPropertyAttribute("PTQModel", "FK_tq_task_execution_1_tq_task_queue", "tq_task_execution")]
        public EntityCollection<tq_task_execution> tq_task_execution
        {
            get
            {
                return ((IEntityWithRelationships)this).RelationshipManager.GetRelatedCollection<tq_task_execution>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_execution");
            }
            set
            {
                if ((value != null))
                {
                    ((IEntityWithRelationships)this).RelationshipManager.InitializeRelatedCollection<tq_task_execution>("PTQModel.FK_tq_task_execution_1_tq_task_queue", "tq_task_execution", value);
                }
            }
        }

        #endregion
    }

    #endregion
}
