%% An ejabberd module for Valsaza's presence server (the real ejabberd, not a stand-in): it makes
%% the conference service's disco#items reply the directory that src/JabberMgr.cs and
%% src/LocationForm.cs expect, naming each location room by its plain title (ejabberd adds
%% " (<occupants>)" for a room the asker is in) and leaving out the Nearby room that every client
%% is in. start.sh compiles it into the config folder; ejabberd.yml enables it.
-module(mod_valsaza_rooms).
-export([start/2, stop/1, depends/2, mod_options/1, mod_doc/0, user_receive_packet/1]).
-include("xmpp.hrl").

start(Host, _Opts) ->
    ejabberd_hooks:add(user_receive_packet, Host, ?MODULE, user_receive_packet, 50).

stop(Host) ->
    ejabberd_hooks:delete(user_receive_packet, Host, ?MODULE, user_receive_packet, 50).

depends(_Host, _Opts) -> [].
mod_options(_Host) -> [].
mod_doc() -> #{}.

user_receive_packet({#iq{type = result, from = #jid{luser = <<>>, lserver = <<"conference.", _/binary>>}} = IQ, State}) ->
    case xmpp:get_subtag(IQ, #disco_items{}) of
        #disco_items{items = Items} = Directory ->
            Rooms = [Item#disco_item{name = re:replace(Name, <<" \\([0-9]+\\)$">>, <<>>, [{return, binary}])}
                     || #disco_item{jid = #jid{luser = Room}, name = Name} = Item <- Items, Room /= <<"nearby">>],
            {xmpp:set_els(IQ, [Directory#disco_items{items = Rooms}]), State};
        false ->
            {IQ, State}
    end;
user_receive_packet(Acc) ->
    Acc.
