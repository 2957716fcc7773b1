/*
 * Holds a user's name and address, both fixed at construction; with no Equals override, two User
 * objects with the same name and address are still distinct.
 */
using System.Net;

namespace ChatLibrary
{
    public class User
    {
        #region Private Variables
        private string xUserName;
        private IPAddress xAddress;
        #endregion
        #region Public Properties
        public string UserName
        {
            get
            {
                return xUserName;
            }
        }
        public IPAddress Address
        {
            get
            {
                return xAddress;
            }
        }
        #endregion
        #region Contructor/Deconstructor
        public User(string Name, IPAddress IP)
        {
            xUserName = Name;
            xAddress = IP;
        }
        #endregion
    }
}
