/*
 * Configures AutoMapper conversions among the UserModel view model, the User entity and
 * RegisteredUser. The RegisteredUser maps below rename its lower-case members (email, userName,
 * firstName, lastName, hashPIN) explicitly, since name matching would not pair them. Only the
 * UserModel target receives the plain PIN; the User target takes just hashPIN into PINHash.
 */
using AutoMapper;
using ExchangeOnlineUtilityWPFGUI.Models;
using SolveLor.Entities.Models;
using EllaNo.Core.Interfaces;

namespace ExchangeOnlineUtilityWPFGUI.Profiles
{
    public class UserProfile : Profile
    {
        public UserProfile()
        {
            // Model-to-entity map configures no member explicitly and copies only members whose
            // names match.
            CreateMap<UserModel, User>();
            // The entity-to-model map forces PIN to an empty string and IsSelected to false, so a
            // model built from a User carries neither a PIN value nor a selection.
            CreateMap<User, UserModel>()
                .ForMember(dest => dest.PIN, opt => opt.MapFrom(src => string.Empty))
                .ForMember(dest => dest.IsSelected, opt => opt.MapFrom(src => false));

            // Mapping from RegisteredUser to User entity
            CreateMap<RegisteredUser, User>()
                .ForMember(dest => dest.EmailAddress, opt => opt.MapFrom(src => src.email))
                .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.userName))
                .ForMember(dest => dest.FirstName, opt => opt.MapFrom(src => src.firstName))
                .ForMember(dest => dest.LastName, opt => opt.MapFrom(src => src.lastName))
                .ForMember(dest => dest.PINHash, opt => opt.MapFrom(src => src.hashPIN)); // Map to PINHash instead of PIN

            // Mapping from RegisteredUser to UserModel
            CreateMap<RegisteredUser, UserModel>()
                .ForMember(dest => dest.EmailAddress, opt => opt.MapFrom(src => src.email))
                .ForMember(dest => dest.UserName, opt => opt.MapFrom(src => src.userName))
                .ForMember(dest => dest.FirstName, opt => opt.MapFrom(src => src.firstName))
                .ForMember(dest => dest.LastName, opt => opt.MapFrom(src => src.lastName))
                .ForMember(dest => dest.PIN, opt => opt.MapFrom(src => src.PIN))
                .ForMember(dest => dest.PINHash, opt => opt.MapFrom(src => src.hashPIN));
        }
    }
}
