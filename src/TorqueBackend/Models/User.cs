/*
 * Account row in the user table with a short User_Id, an email, a username and a password, plus a
 * Role kept as its name through the string conversion in AppDbContext.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TorqueBackend.Models
{
  [Table("user")]
  public class User
  {
    public int Id { get; set; }

    [Required, MaxLength(10)]
    public string User_Id { get; set; } = "" ;

    [Required, MaxLength(50)]
    public string Email { get; set; } = "" ;

    [Required, MaxLength(255)]
    public string Password { get; set; } = "" ;

    [Required, MaxLength(20)]
    public string Username { get; set; } = "";

    [Required]
    public UserRole Role { get; set; } // harus admin atau user
  }
}
