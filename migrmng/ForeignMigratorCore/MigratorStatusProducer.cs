/*
 * Shares a run's status between migrmng processes over .NET Remoting IPC. A --withstatus run calls
 * RegisterServerChannel, which publishes MigratorStatusProducer as a singleton at Status on the
 * port migrmng_{id}, and each of its calls reads state through a new MigrMng90. A --get-status
 * process calls RegisterClientChannel with the same id and uses the proxy from
 * CreateStatusProducer. That proxy keeps trying to connect until the server answers and reports a
 * default value until then. Both roles keep their channel in the one static field s_chanel.
 */
using System;
using System.Collections;
using System.Net;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using ForeignMigratorCore.Logger;
using PsaMigrMng90;

namespace ForeignMigratorCore
{
    [Serializable]
    class MigratorStatusProducer : MarshalByRefObject, IMigratorStatusProducer, IStatusProducer
    {
        #region IStatusProducer Members

        public MigratorManagerState GetState()
        {
            return new MigrMng90().GetState();
        }

        public string GetStatusXml()
        {
            return new MigrMng90().GetStatusXml();
        }

        #endregion

        #region IMigratorStatusProducer Members

        /// <summary>
        /// A true result that comes back over the channel shows the proxy that the remote call got
        /// through.
        /// </summary>
        public bool CheckConnection()
        {
            return true;
        }

        #endregion
    }

    class MigratorStatusWorker
    {
        class MigratorStatusProducerProxy : IMigratorStatusProducer, IStatusProducer
        {
            /// <summary>
            /// Remote reference from RemotingServices.Connect; m_currStatusProducer is set to it
            /// only after a CheckConnection call succeeds, and it stays set afterwards.
            /// </summary>
            IMigratorStatusProducer m_migrStatusProducer;
            IMigratorStatusProducer m_currStatusProducer;

            void checkProducer()
            {
                if (m_migrStatusProducer == null)
                {
                    try
                    {
                        // On failure the reference stays null, and the CheckConnection call below
                        // then throws and is caught, leaving result false.
                        m_migrStatusProducer = (MigratorStatusProducer)RemotingServices.Connect(typeof(MigratorStatusProducer), string.Format("{0}://{1}/{2}", "ipc", MigratorStatusWorker.s_chanel.ChannelName, c_statusObjectUri));
                    }
                    catch (Exception)
                    {
                        m_migrStatusProducer = null;
                    }
                }
        
                bool result = false;
                try
                {
                    result = m_migrStatusProducer.CheckConnection();

                }
                catch (Exception)
                {
                }

                if (result)
                {
                    m_currStatusProducer = m_migrStatusProducer;
                }
            }

            public MigratorStatusProducerProxy()
            {
                m_migrStatusProducer = (MigratorStatusProducer)RemotingServices.Connect(typeof(MigratorStatusProducer), string.Format("{0}://{1}/{2}", "ipc", MigratorStatusWorker.s_chanel.ChannelName, c_statusObjectUri));
            }


            #region IMigratorStatusProducer Members

            public bool CheckConnection()
            {
                return true;
            }

            public MigratorManagerState GetState()
            {
                // Until the server has answered, the state is StateUnknown.
                MigratorManagerState result = MigratorManagerState.StateUnknown;
                checkProducer();
                if (m_currStatusProducer != null)
                {
                    result = m_currStatusProducer.GetState();
                }

                return result;
            }

            #endregion

            #region IMigratorStatusProducer Members


            public string GetStatusXml()
            {
                // Until the server has answered, the status is <starting/>, for example when
                // --get-status polls before the --withstatus run has opened its channel.
                string result = "<starting/>";
                checkProducer();
                if (m_currStatusProducer != null)
                {
                    result = m_currStatusProducer.GetStatusXml();
                }
                return result;
            }

            #endregion
        }
      
        const string c_ipcChannelPortTemplate = "migrmng_{0}";
        const string c_statusObjectUri = "Status";
        static  IChannel s_chanel;
        
        public static void UnregisterServerChannel()
        {
            if (s_chanel != null)
            {
                ChannelServices.UnregisterChannel(s_chanel);
            }
            s_chanel = null;
        }

        public static void RegisterServerChannel(string channelId)
        {
            IDictionary props = new Hashtable();
            props["portName"] = string.Format(c_ipcChannelPortTemplate, channelId);
            props["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
            BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
            // The Low filter level limits which types the binary formatter deserializes from
            // callers.
            provider.TypeFilterLevel = TypeFilterLevel.Low;
            s_chanel = new IpcServerChannel(props, provider);
            ChannelServices.RegisterChannel(s_chanel, false);

            RemotingConfiguration.ApplicationName = "migrmng";
            // In Singleton mode, one MigratorStatusProducer instance serves every client call.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(MigratorStatusProducer), c_statusObjectUri, WellKnownObjectMode.Singleton);
        }

        public static void UnregisterClientChannel()
        {
            if (s_chanel != null)
            {
                ChannelServices.UnregisterChannel(s_chanel);
            }
            s_chanel = null;
        }

        public static void RegisterClientChannel(string channelId)
        {
            s_chanel = new IpcClientChannel(string.Format(c_ipcChannelPortTemplate, channelId), new BinaryClientFormatterSinkProvider()); 
            ChannelServices.RegisterChannel(s_chanel, false);
        }

        public static IMigratorStatusProducer CreateStatusProducer()
        {
            // RegisterClientChannel must be called first, because the proxy's constructor reads
            // s_chanel's name.
            return new MigratorStatusProducerProxy();
        }
    }

}
