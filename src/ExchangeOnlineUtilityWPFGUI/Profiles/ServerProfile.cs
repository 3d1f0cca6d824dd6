/*
 * AutoMapper profile mapping ServerModel and the Server entity both ways, relying entirely on
 * AutoMapper's same-name member matching.
 */
using AutoMapper;
using SolveLor.Entities.Models;
using ExchangeOnlineUtilityWPFGUI.Models;

namespace ExchangeOnlineUtilityWPFGUI.Profiles
{
    public class ServerProfile : Profile
    {
        public ServerProfile()
        {
            CreateMap<ServerModel, Server>();
            CreateMap<Server, ServerModel>();
        }
    }
}
