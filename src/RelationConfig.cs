/*
 * Holds one relation entry read from the relation file: its Description, Number and
 * TargetClassNumber attribute values, all kept as strings exactly as read.
 */
using System;
using System.Data.SqlClient;

namespace SARestWebService
{
    public class RelationConfig
    {
        private String _relationame;

        public String RelationName
        {
            get { return _relationame; }
            set { _relationame = value; }
        }
        private String _relationumber;

        public String RelationNumber
        {
            get { return _relationumber; }
            set { _relationumber = value; }
        }
        private String _targetclass;

        public String TargetClass
        {
            get { return _targetclass; }
            set { _targetclass = value; }
        }
    }
}
